// Tests of the PDF to CAD job (MSPDF) as the host runs it, and of the page-range and layout rules it rests on.
// The job test shows the Windows Forms dialog, so it needs a display (CI runs the tests under xvfb-run);
// the rule tests need none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using TorbeVel.Pdf;
using Xunit;
using CadApp = Gssoft.Gscad.ApplicationServices.Core.Application;
using Forms = System.Windows.Forms;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    public sealed class PdfJobTests : IDisposable
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly TempDir _dir = new TempDir();
        readonly Database _db;
        readonly Document _doc;

        public PdfJobTests()
        {
            _db = Cad.Open(_dir, "LAYER NOTES", "TEXT NOTES 0 20 2.5 Existing note");
            _doc = new Document(_db, "pdf.dwg");
            CadApp.DocumentManager.MdiActiveDocument = _doc;
        }

        public void Dispose() => _dir.Dispose();

        string Pdf(string name, int pages) => _dir.Write(name, "%PDF-1.4\n1 0 obj << /Type /Pages /Count " + pages + " >> endobj\n%%EOF\n");

        /// <summary>The host's PDFIMPORT stand-in: one placeholder page, A3 sized, at the origin.</summary>
        void PdfImport() => _doc.ExecuteCommand("PDFIMPORT", () =>
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                var page = new Line(new Point3d(0, 0, 0), new Point3d(420, 297, 0));
                ((BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(page);
                tr.AddNewlyCreatedDBObject(page, true);
                tr.Commit();
            }
        });

        [Fact]
        public void Mspdf_ImportsTheChosenPageOfEachPdfThroughTheHostAndEndsInTheSummary()
        {
            Assert.False(Environment.OSVersion.Platform == PlatformID.Unix && Environment.GetEnvironmentVariable("DISPLAY") == null,
                "the PDF dialog needs a display: run the tests under xvfb-run -a");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Drarazo.sln"))) root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("DRARAZO_GSTAR_ASSIST", Path.Combine(root, "stubs/DrarazoGstarPdfAssist/bin/Debug/net48/DrarazoGstarPdfAssist.exe"));
            string plans = Pdf("plans.pdf", 3), sections = Pdf("sections.pdf", 2);
            string log = Path.Combine(Path.GetTempPath(), "DrarazoGstarIdleImport.log");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            // The user's part, on the UI thread: fill the dialog (files as its Add button lists them, page 2, 1:100), press
            // its OK button, then read and close the summary box.
            string summary = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            var user = new Forms.Timer { Interval = 100 };
            user.Tick += (s, e) =>
            {
                foreach (Forms.Form form in Forms.Application.OpenForms.Cast<Forms.Form>().ToList())
                {
                    if (form is PdfToCadDialog dlg && dlg.Visible && dlg.JobItems.Count == 0)
                    {
                        foreach (string f in new[] { plans, sections })
                            dlg.JobItems.Add(new PdfJobItem { FilePath = f, FileName = Path.GetFileName(f), TotalPages = PdfPageInfo.GetPageCount(f), StartPage = 1, EndPage = 1, FileSize = new FileInfo(f).Length });
                        Control<Forms.RadioButton>(dlg, "rbCustomPages").Checked = true;
                        Control<Forms.TextBox>(dlg, "txtPageRange").Text = "2";
                        Control<Forms.TextBox>(dlg, "txtScale").Text = "1:100";
                        Control<Forms.Button>(dlg, "btnConvert").PerformClick();
                    }
                    else if (!(form is PdfToCadDialog) && form.Text == "TorbeVel · PDF 转 CAD")
                    {
                        summary = string.Join("\n", form.GetType().GetFields(Private).Where(fi => fi.FieldType == typeof(string)).Select(fi => fi.GetValue(form)));
                        form.Close();
                    }
                    else if (DateTime.UtcNow > deadline) form.Close();
                }
            };
            user.Start();
            try
            {
                // The host's part: run the command, then wait at the command line with the message loop running, Idle
                // raised and the queued text (the plug-in's PDFIMPORT) run, until the summary has been shown.
                var method = typeof(PdfToCadService).GetMethod("LaunchPdfToCad");
                _doc.ExecuteCommand("MSPDF", () => method.Invoke(new PdfToCadService(), null));
                while (summary == null && DateTime.UtcNow < deadline)
                {
                    Forms.Application.DoEvents();
                    if (Editor.HasPending && Editor.ReadLine().Trim().Equals("PDFIMPORT", StringComparison.OrdinalIgnoreCase)) PdfImport();
                    CadApp.RaiseIdle();
                    System.Threading.Thread.Sleep(20);
                }
            }
            finally { user.Dispose(); }

            Assert.NotNull(summary);
            Assert.Contains("导入完成", summary);
            Assert.Contains("计划页面：2 页", summary);
            Assert.Contains("成功导入：2 页", summary);
            // Page 1 stays where it was imported; page 2 starts one spacing (50) right of page 1's right edge.
            Assert.Equal(new[] { "LINE 0 0 0 420 297", "LINE 0 470 0 890 297" }, Cad.ModelSpace(_db).OfType<Line>().Select(l => l.ToString()).ToArray());
            string started;
            using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.Seek(logStart, SeekOrigin.Begin); started = new StreamReader(fs).ReadToEnd(); }
            Assert.Contains("--pdf \"" + plans + "\" --page 2 --scale 0.01 --timeout 90", started);
            Assert.Contains("--pdf \"" + sections + "\" --page 2 --scale 0.01 --timeout 90", started);
        }

        static T Control<T>(PdfToCadDialog dlg, string field) => (T)typeof(PdfToCadDialog).GetField(field, Private).GetValue(dlg);

        /// <summary>The dialog's page-range rule; it reads no control, so the dialog is not built (no display needed).</summary>
        static (bool ok, int start, int end) Range(string input, int totalPages)
        {
            object dlg = FormatterServices.GetUninitializedObject(typeof(PdfToCadDialog));
            object[] args = { input, totalPages, 0, 0, null };
            bool ok = (bool)typeof(PdfToCadDialog).GetMethod("TryParsePageRange", Private).Invoke(dlg, args);
            return (ok, (int)args[2], (int)args[3]);
        }

        [Theory]
        [InlineData("2", 5, true, 2, 2)]
        [InlineData(" 2-4 ", 5, true, 2, 4)]
        [InlineData("2~5", 5, true, 2, 5)]
        [InlineData("2—5", 5, true, 2, 5)]
        [InlineData("1-3", 0, true, 1, 3)]    // count unknown: only the order and the lower bound are checked
        [InlineData("6", 5, false, 1, 5)]     // on failure the whole file (or page 1) is kept
        [InlineData("2-6", 5, false, 1, 5)]
        [InlineData("4-2", 5, false, 1, 5)]
        [InlineData("0", 5, false, 1, 5)]
        [InlineData("-3", -1, false, 1, 1)]
        [InlineData("1-2-3", 5, false, 1, 5)]
        [InlineData("", 5, false, 1, 5)]
        public void PageRange_AcceptsOnePageOrAnOrderedRangeWithinTheFile(string input, int total, bool ok, int start, int end)
            => Assert.Equal((ok, start, end), Range(input, total));

        ResultBuffer Layout(string lastHandleHex, double targetMinX, bool alignBottom, double baseBottomY, bool firstPage)
            => PdfToCadService.LayoutPage(new ResultBuffer(
                new TypedValue((int)LispDataType.Text, lastHandleHex),
                new TypedValue((int)LispDataType.Real, targetMinX),
                new TypedValue((int)LispDataType.Int16, alignBottom ? 1 : 0),
                new TypedValue((int)LispDataType.Real, baseBottomY),
                new TypedValue((int)LispDataType.Int16, firstPage ? 1 : 0)));

        static object[] Values(ResultBuffer rb) => rb.AsArray().Select(v => v.Value).ToArray();

        [Fact]
        public void LayoutPage_KeepsTheFirstPageAndMovesLaterOnesToTheTargetAndTheBaseLine()
        {
            string last = Cad.ModelSpace(_db).Max(e => e.ObjectId.Handle.Value).ToString("X");
            PdfImport();
            Assert.Equal(new object[] { 0.0, 0.0, 420.0, 297.0, 1 }, Values(Layout(last, 999, true, -50, true)));
            string afterFirst = Cad.ModelSpace(_db).Max(e => e.ObjectId.Handle.Value).ToString("X");
            PdfImport();
            // Only entities above the handle are the new page: target minX 470, bottom aligned to -50.
            Assert.Equal(new object[] { 470.0, -50.0, 890.0, 247.0, 1 }, Values(Layout(afterFirst, 470, true, -50, false)));
            Assert.Equal("TEXT NOTES 0 20 2.5 Existing note", Cad.ModelSpace(_db)[0].ToString());
            string afterSecond = Cad.ModelSpace(_db).Max(e => e.ObjectId.Handle.Value).ToString("X");
            PdfImport();
            // Without bottom alignment only X moves.
            Assert.Equal(new object[] { 940.0, 0.0, 1360.0, 297.0, 1 }, Values(Layout(afterSecond, 940, false, -50, false)));
        }

        [Fact]
        public void LayoutPage_GivesNilWhenNothingIsNewOrArgumentsAreMissing()
        {
            string last = Cad.ModelSpace(_db).Max(e => e.ObjectId.Handle.Value).ToString("X");
            Assert.Null(Layout(last, 100, true, 0, false));
            Assert.Null(PdfToCadService.LayoutPage(new ResultBuffer(new TypedValue((int)LispDataType.Text, "0"))));
            Assert.Null(PdfToCadService.LayoutPage(null));
        }
    }
}
