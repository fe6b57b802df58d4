/*
 * Registers the MSBATCH command, which runs the batch translation on the active drawing; if that
 * throws, it prints the exception type to the command line and appends the full exception text to
 * drarazo-batch-debug.log in the temp folder. A helper turns a translation unit and its locator
 * into one string row and adds it to a batch file result's review details.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.DatabaseServices.Filters;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Internal;
using Gssoft.Gscad.Runtime;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Network;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        private const string BatchMarkerDictKey = "DRARAZO_BATCH";
        private const string BatchConfigHashSalt = "MSBATCHv1";

        private BatchProgressWindow _batchProgress;
        private static Task<ClientUpdateStartupResult> _startupUpdateTask;
        private static DateTime _startupUpdateNotBeforeUtc = DateTime.UtcNow;
        private static Task<ClientReleaseInfo> _manualUpdateTask;
        private static DateTime _manualUpdateStartedUtc = DateTime.MinValue;

        private static void AddBatchReviewDetail(PluginCommands.BatchFileResult result, TranslationUnit unit, string reason)
        {
            // Always adds one row, even when the unit or its locator is null. Id, handle and
            // layout become empty strings, the type becomes "MissingUnit", table row and column
            // become "-1", and a null reason becomes "manual_review". Numbers use the invariant
            // culture, so a row of 12 is written as "12".
            var locator = unit?.Locator;
            var row = new Dictionary<string, string>();
            row.Add("unit_id", unit?.UnitId ?? string.Empty);
            row.Add("type", unit != null ? unit.UnitType.ToString() : "MissingUnit");
            row.Add("handle", locator?.Handle ?? string.Empty);
            row.Add("layout", locator?.LayoutKey ?? string.Empty);
            row.Add("table_row", locator != null ? locator.TableRow.ToString(CultureInfo.InvariantCulture) : "-1");
            row.Add("table_column", locator != null ? locator.TableColumn.ToString(CultureInfo.InvariantCulture) : "-1");
            row.Add("reason", reason ?? "manual_review");
            result.ReviewDetails.Add(row);
        }

        [CommandMethod("MSBATCH")]
        public void BatchTranslate()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Returns quietly when no drawing is open or it has no editor, so the command does
            // nothing.
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            try
            {
                BatchTranslateCore(doc, ed);
            }
            catch (System.Exception ex)
            {
                BWrite(ed, $"\n[墨鼠CAD-批量] ❌ 批量异常终止（已翻不丢，报表以已写 CSV 为准）：{ex.GetType().Name}\n");
                // Writing the log is best effort: if it fails, that error is swallowed, so the
                // command still ends without throwing.
                try
                {
                    string dbg =
                        $"[{DateTime.Now:HH:mm:ss}] MSBATCH fatal: {ex.GetType().Name}{Environment.NewLine}" +
                        $"{ex.ToString()}{Environment.NewLine}";
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log"), dbg);
                }
                catch { }
            }
        }
    }
}
