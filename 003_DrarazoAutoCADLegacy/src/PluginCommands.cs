/*
 * Registers the MSBATCH AutoCAD command, which runs the batch translation core on the active
 * drawing. Any exception that escapes the core becomes a notice on the command line, naming the
 * exception type, plus an entry appended to a debug log in the temp folder. A helper adds per-unit
 * review rows to a batch file result, putting placeholders in when the unit or its locator is
 * null.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Drarazo.AutoCAD.Legacy;
using Drarazo.Core.Network;
using Drarazo.Core.Models.Abstractions;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Services;
using static Drarazo.Api.Client.DrarazoFreeClient;
using DrawingRuntimeError = Drarazo.Core.Exceptions.DrawingRuntimeException;
using MenuCommandMethodAttribute = Autodesk.AutoCAD.Runtime.CommandMethodAttribute;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Windows;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        private const string BatchMarkerDictKey = "DRARAZO_BATCH";
        private const string BatchConfigHashSalt = "MSBATCHv1";
        private BatchProgressWindow _batchProgress;
        private static Task<ClientUpdateStartupResult> _startupUpdateTask;
        private static DateTime _startupUpdateNotBeforeUtc;
        private static Task<ClientReleaseInfo> _manualUpdateTask;
        private static DateTime _manualUpdateStartedUtc;

        /// <summary>
        /// Win32 call that returns the identifier of the system's active ANSI code page.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetACP();

        /// <summary>
        /// With a null unit or locator, the ids become empty, the type becomes "MissingUnit" and
        /// the row and column become "-1". A null reason becomes "manual_review". Table coordinates
        /// are formatted with the invariant culture, so the text does not vary with machine
        /// settings.
        /// </summary>
        private static void AddBatchReviewDetail(BatchFileResult result, TranslationUnit unit, string reason)
        {
            var locator = unit?.Locator;
            result.ReviewDetails.Add(new Dictionary<string, string>
            {
                ["unit_id"] = unit?.UnitId ?? string.Empty,
                ["type"] = unit?.UnitType.ToString() ?? "MissingUnit",
                ["handle"] = locator?.Handle ?? string.Empty,
                ["layout"] = locator?.LayoutKey ?? string.Empty,
                ["table_row"] = locator?.TableRow.ToString(CultureInfo.InvariantCulture) ?? "-1",
                ["table_column"] = locator?.TableColumn.ToString(CultureInfo.InvariantCulture) ?? "-1",
                ["reason"] = reason ?? "manual_review"
            });
        }

        [MenuCommandMethod("MSBATCH")]
        public void BatchTranslate()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Returns without a message when no drawing is open, because the core needs both a
            // document and its editor.
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                BatchTranslateCore(doc, ed);
            }
            catch (System.Exception fatal)
            {
                BWrite(ed, $"\n[墨鼠CAD-批量] ❌ 批量异常终止（已翻不丢，报表以已写 CSV 为准）：{fatal.GetType().Name}\n");
                // Logging has its own try so that a failure to write the log cannot throw a second
                // exception out of the command.
                try
                {
                    // Exception.ToString adds the message and stack trace after the time stamp and
                    // type name.
                    string msg = $"[{DateTime.Now:HH:mm:ss}] MSBATCH fatal: {fatal.GetType().Name}{Environment.NewLine}{fatal}{Environment.NewLine}";
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log"), msg);
                }
                catch { }
            }
        }
    }
}
