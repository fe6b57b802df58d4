/*
 * Runs the plug-in's command-line commands against a small drawing made in a temporary folder,
 * each test on a fresh instance because xUnit builds the class anew per test. The constructor
 * points XDG_CONFIG_HOME into that folder and makes the drawing the active document; Dispose puts
 * the variable back and deletes the folder. Run finds a command by reflection, feeds the answers
 * in through Console.In and captures Console.Out, restoring both streams even when the command
 * throws; ServiceTests reuses it. Texts and Editor_Pending read back the drawing's strings and the
 * editor's queued command-line text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;
using Xunit;
using CadApp = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    /// <summary>
    /// The command-line jobs as the host runs them: the drawing is the active document, the command
    /// is found by its [CommandMethod] name, and its prompts are answered from standard input.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        readonly TempDir _dir = new TempDir();
        /// <summary>
        /// Read at construction so Dispose can put it back; when it was unset this is null, and
        /// setting null removes the variable again.
        /// </summary>
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly Database _db;

        public JobTests()
        {
            // Settings the commands save, such as the key and the login token, land in this test's
            // own folder instead of the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir.File("config"));
            _db = Cad.Open(_dir, Drawing);
            // Run executes commands through the active document, so this makes every command in
            // the test act on _db.
            CadApp.DocumentManager.MdiActiveDocument = new Document(_db, "job.dwg");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            _dir.Dispose();
        }

        /// <summary>
        /// Each line is one layer, text, paragraph, table or cell for Cad.Open. The tests lean on
        /// parts of it: the number text 1200 and the LOCKED text for MSSCAN, the separate Main and
        /// entrance texts for MSL, the two NOTES rows at Y 20 and 16 for MSD and MSC, and the 2 by
        /// 2 table for MSDIAG.
        /// </summary>
        static readonly string[] Drawing =
        {
            "LAYER NOTES", "LAYER LOCKED locked",
            "TEXT NOTES 0 20 2.5 Check all dimensions on site",
            "TEXT NOTES 0 16 2.5 before starting the work",
            "TEXT NOTES 0 8 2.5 1200",
            "TEXT NOTES 40 8 2.5 Main",
            "TEXT NOTES 52 8 2.5 entrance",
            "MTEXT NOTES 0 40 3.5 General notes\\Pthe walls are concrete",
            "TEXT LOCKED 0 60 2.5 Locked layer text",
            "TABLE 0 100 0 2 2", "CELL 0 0 Room", "CELL 0 1 Area", "CELL 1 0 Kitchen", "CELL 1 1 12",
        };

        internal static string Run(string command, params string[] answers)
        {
            // Single throws unless exactly one public method of PluginCommands carries the name
            // among its CommandMethod global names, so a missing or duplicated command fails here,
            // before any stream is swapped.
            MethodInfo method = typeof(PluginCommands).GetMethods().Single(m => Names(m).Contains(command));
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            // One answer per line, plus a closing newline so the last prompt reads a whole line;
            // with no answers the input is a single empty line.
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
            Console.SetOut(output);
            try
            {
                // Instance commands get a new object of the declaring type per call, through its
                // parameterless constructor; static ones are invoked with no target.
                object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
                // Invoke wraps an exception thrown by the command in a TargetInvocationException,
                // which passes through the finally to the test.
                CadApp.DocumentManager.MdiActiveDocument.ExecuteCommand(command, () => method.Invoke(target, null));
            }
            finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
            return output.ToString();
        }

        // A method whose signature names a WPF type cannot be read under Mono; it is no command here.
        static string[] Names(MethodInfo m)
        {
            // A method may carry several CommandMethod attributes; all their global names count.
            try { return m.GetCustomAttributes<CommandMethodAttribute>().Select(a => a.GlobalName).ToArray(); }
            catch (FileNotFoundException) { return new string[0]; }
        }

        /// <summary>
        /// DBText gives TextString and MText its raw Contents, format codes such as \P included;
        /// other entities are dropped. Model-space order is kept, so comparing two results checks
        /// order as well as content.
        /// </summary>
        string[] Texts() => Cad.ModelSpace(_db).Select(e => e is DBText t ? t.TextString : e is MText m ? m.Contents : null)
            .Where(s => s != null).ToArray();

        [Fact]
        public void Start_TheNamedStartClassShowsTheBannerCreatesTheClientLoadsTheMenuAndChecksForUpdates()
        {
            // The host starts the one type the assembly's ExtensionApplication attribute names.
            Type start = typeof(PluginCommands).Assembly.GetCustomAttribute<ExtensionApplicationAttribute>().Type;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                ((IExtensionApplication)Activator.CreateInstance(start)).Initialize();
                // The host's Idle event is raised once inside the capture, so anything the start
                // code runs or writes then is also in output.
                CadApp.RaiseIdle();
            }
            finally { Console.SetOut(oldOut); }
            Assert.Contains("[ MSPDF ]", output.ToString());
            Assert.NotNull(PluginCommands._apiClient);
            Assert.Contains("Auto-loading pulldown menu", output.ToString());
            Assert.Contains("Drarazo.mnu", Editor_Pending());
            // The update task is a private static field read by name; a rename makes GetField
            // return null and the test fail with a NullReferenceException.
            Assert.NotNull(typeof(PluginCommands).GetField("_startupUpdateTask", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        static string Editor_Pending()
        {
            // The editor keeps queued command-line text in a private static queue shared by all
            // tests; it is read by reflection, joined and cleared so one test's queued text cannot
            // show up in the next test's check.
            var queue = (System.Collections.Generic.Queue<string>)typeof(Gssoft.Gscad.EditorInput.Editor)
                .GetField("Pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string all = string.Join("\n", queue);
            queue.Clear();
            return all;
        }

        [Fact]
        public void Scan_CountsUnitsSkipsNumbersAndLockedLayers()
        {
            string output = Run("MSSCAN", "all");
            Assert.Matches(@"需翻译段落数\s*:\s*\d+", output);
            // [1-9] demands at least one skipped item, such as the 1200 text.
            Assert.Matches(@"智能跳过项数\s*:\s*[1-9]", output);
            Assert.Contains("LOCKED: 1", output);
        }

        [Fact]
        public void Plan_PreviewsTheOperationsAndLeavesTheDrawingUnchanged()
        {
            string[] before = Texts();
            string output = Run("MSPLAN", "all");
            Assert.Matches(@"计划操作数\s*:\s*[1-9]", output);
            Assert.Contains("结构校验      : 通过", output);
            // Equal on the arrays compares element by element in order, so a reordering would fail
            // as well as an edit.
            Assert.Equal(before, Texts());
        }

        [Fact]
        public void Diag_ListsEveryTableCellAndItsDecision()
        {
            string output = Run("MSDIAG", "all");
            Assert.Contains("Rows=2 Cols=2", output);
            // The Kitchen cell is to be translated and the numeric 12 cell is not.
            Assert.Contains("dec=Yes [Kitchen]", output);
            Assert.Contains("dec=No [12]", output);
        }

        [Fact]
        public void AttrRestore_WithoutABackup_LeavesAttributesAlone()
        {
            string output = Run("MSATTRRESTORE", "all");
            Assert.Contains("已恢复 0 条属性原文", output);
        }

        [Fact]
        public void JoinLine_MergesTwoWordsIntoOneText()
        {
            Run("MSL", "1E 1F");
            Assert.Contains("Main entrance", Texts());
            // DoesNotContain on an array looks for an element equal to Main, so the joined Main
            // entrance text does not trip it.
            Assert.DoesNotContain("Main", Texts());
        }

        [Fact]
        public void JoinParagraph_ThenSplit_GivesTheLinesBack()
        {
            Run("MSD", "1B 1C");
            // The other MText, General notes, does not hold this phrase, so Single finds only the
            // joined paragraph.
            MText paragraph = Cad.Single<MText>(_db, m => m.Contents.Contains("Check all"));
            Assert.Equal("Check all dimensions on site\\Pbefore starting the work", paragraph.Contents);
            Run("MSC", paragraph.Handle.ToString());
            Assert.Contains("Check all dimensions on site", Texts());
            Assert.Contains("before starting the work", Texts());
            // The paragraph keeps the rows' own spacing, so the split rows stand where they were.
            Assert.Equal(16, Cad.Single<DBText>(_db, t => t.TextString == "before starting the work").Position.Y, 6);
        }

        [Fact]
        public void Split_WithNothingSelected_ChangesNothing()
        {
            string[] before = Texts();
            string output = Run("MSC", "");
            Assert.Contains("未选中任何对象", output);
            Assert.Equal(before, Texts());
        }

        [Fact]
        public void Info_ShowsVersionHostAndServiceAddress()
        {
            // Set before the client is built so the new client can pick up this address; the
            // finally clears it again.
            Environment.SetEnvironmentVariable("DRARAZO_API_URL", "http://127.0.0.1:5999");
            try
            {
                // Replaces the shared static client the commands use; ServiceTests replaces it the
                // same way in its constructor.
                PluginCommands._apiClient = PluginCommands.CreateApiClient();
                string output = Run("MSINFO");
                Assert.Contains("浩辰CAD", output);
                Assert.Contains("http://127.0.0.1:5999", output);
            }
            finally { Environment.SetEnvironmentVariable("DRARAZO_API_URL", null); }
        }

        [Theory]
        [InlineData("MSTB", "DrarazoShowToolbar")]
        [InlineData("MSMENU", "MENULOAD")]
        public void ToolbarAndMenu_QueueTheirLispOnTheCommandLine(string command, string expected)
        {
            Run(command);
            Assert.Contains(expected, Editor_Pending());
        }

        [Fact]
        public void Key_IsSavedThenKeptOnAnEmptyAnswer()
        {
            Run("MSKEY", "sk-test-1234567");
            // The empty answer keeps the saved key, and the output masks it as the first seven
            // characters, three dots and the last four, so sk-test-1234567 shows as
            // sk-test...4567.
            string output = Run("MSKEY", "");
            Assert.Contains("sk-test...4567", output);
        }

        [Fact]
        public void Logout_ClearsTheSavedToken()
        {
            // SaveToken reports success as a bool; the token goes under the redirected config
            // folder.
            Assert.True(DrarazoAuth.SaveToken("token-for-logout"));
            Run("MSLOGOUT");
            Assert.Null(DrarazoAuth.GetToken());
        }
    }
}
