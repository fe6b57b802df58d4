// The batch job's progress window, driven from a worker thread as MSBATCH drives it. It shows a
// Windows Forms form, so it needs a display (CI runs the tests under xvfb-run).
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    public class BatchProgressWindowTests
    {
        static string LabelText(BatchProgressWindow window, string field) =>
            ((Label)typeof(BatchProgressWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window)).Text;

        // A debugger turns the cross-thread check on; a label changed from the worker then throws.
        [Fact]
        public void PromptAndDoneScreen_TakeTheirTextOnTheWindowThread()
        {
            bool check = Control.CheckForIllegalCrossThreadCalls;
            Control.CheckForIllegalCrossThreadCalls = true;
            var window = new BatchProgressWindow(2);
            try
            {
                Assert.True(window.IsAvailable, "the progress window needs a display: run the tests under xvfb-run -a");
                // The second prompt and done screen change labels the first one showed.
                Assert.Null(window.AskConfirmation("Start 2 drawings?", "a.dwg", "hint", TimeSpan.FromSeconds(1)));
                Assert.Null(window.AskConfirmation("Start 1 drawing?", "b.dwg", "", TimeSpan.FromSeconds(1)));
                Assert.Equal("b.dwg", LabelText(window, "confirmBody"));
                window.Complete("Done", "2 drawings", "", "", TimeSpan.FromMinutes(1));
                Thread.Sleep(1000);
                window.Complete("Cancelled", "1 drawing", "", "", TimeSpan.FromMinutes(1));
                Thread.Sleep(1000);
                Assert.Equal("Cancelled", LabelText(window, "doneTitle"));
            }
            finally
            {
                window.Dispose();
                Control.CheckForIllegalCrossThreadCalls = check;
            }
        }
    }
}
