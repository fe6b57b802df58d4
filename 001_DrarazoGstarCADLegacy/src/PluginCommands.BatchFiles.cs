/*
 * Supports batch translation of DWG files. It reads drawings that are not open into a private
 * read-only Database, skips files already stamped for the same settings, runs the extraction and
 * merge pipeline, and estimates billable characters and points for each file. BuildBatchConfigHash
 * turns the options into a short key. StampBatchMarker writes that key into the named objects
 * dictionary and HasBatchMarker reads it back, so a later run knows the file is done.
 * TrySaveDrawing and TryReplaceOriginal persist results and build readable failure text through
 * DescribeSaveFailure and ShortenForReport. AskExplicitBatchYes and AskYesNo provide command-line
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Drarazo.Core;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using GstarcadColor = Gssoft.Gscad.Colors.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfControl = System.Windows.Controls.Control;
using WpfDialog = System.Windows.Window;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPanel = System.Windows.Controls.Panel;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using DrawingBrushes = System.Drawing.Brushes;
using WpfMessageBox = System.Windows.MessageBox;

namespace Drarazo.GstarCAD.Legacy
{
public partial class PluginCommands
{
        // ── 调试输出：优先写传入的编辑器；为空或写入失败时再写当前文档的编辑器，异常一律吞掉。
        private static void BWrite(Editor ed, string message)
        {
            try
            {
                if (ed != null)
                {
                    ed.WriteMessage(message);
                    // Returning here stops the message from being written a second time to the
                    // active document's editor when the passed editor is that same editor.
                    return;
                }
            }
            catch { }
            try
            {
                Gssoft.Gscad.ApplicationServices.Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Editor != null) doc.Editor.WriteMessage(message);
            }
            catch { }
        }

        /// <summary>
        /// Tries up to four saves in a fixed order and returns true on the first success. If every
        /// attempt fails, detail gets the target drive's free space and one description per
        /// attempt, and the same text is logged. Passing skipTempFallback leaves out the
        /// temp-then-copy step.
        /// </summary>
        private static bool TrySaveDrawing(Database db, string targetPath, out string detail, bool skipTempFallback = false)
        {
            detail = string.Empty;
            var attempts = new List<string>();
            bool sameVersionTried = false;

            // 1) 原文件版本，最保守，最不容易撞版本不兼容。
            try
            {
                // The first attempt keeps the file's own DWG version, so a successful save does
                // not silently upgrade the drawing format.
                db.SaveAs(targetPath, db.OriginalFileVersion);
                return true;
            }
            catch (System.Exception ex)
            {
                sameVersionTried = true;
                attempts.Add(DescribeSaveFailure(ex, "same-version"));
            }

            // 偶尔瞬时失败，稍等后重试一次。
            try { System.Threading.Thread.Sleep(400); db.SaveAs(targetPath, db.OriginalFileVersion); attempts.Add("same-version-retry: ok"); return true; }
            catch (System.Exception ex) { attempts.Add(DescribeSaveFailure(ex, "same-version-retry")); }

            // 2) 当前 GstarCAD 版本，旧格式输出不稳定时兜底。
            try
            {
                // This attempt writes in the running product's native format, so the saved file
                // may be newer than the input.
                db.SaveAs(targetPath, DwgVersion.Current);
                attempts.Add("current-version: ok");
                return true;
            }
            catch (System.Exception ex)
            {
                attempts.Add(DescribeSaveFailure(ex, "current-version"));
            }

            // 3) 先落到受控本地临时目录，再覆盖回目标路径，规避原目录/路径的权限与安全软件影响。
            if (!skipTempFallback)
            {
                // The temp step saves with the original version again and only changes where the
                // file is first written.
                try
                {
                    // The "N" GUID format is 32 hex digits without dashes, so concurrent saves get
                    // distinct temp names.
                    string tempPath = Path.Combine(Path.GetTempPath(), "drarazo-save-" + Guid.NewGuid().ToString("N") + ".dwg");
                    db.SaveAs(tempPath, db.OriginalFileVersion);
                    // The copy overwrites the target. If it throws, the temp file stays where it
                    // is and the catch records the failure.
                    File.Copy(tempPath, targetPath, true);
                    // A failed delete is ignored so the copy, which already succeeded, still
                    // counts as a successful save.
                    try { File.Delete(tempPath); } catch { }
                    attempts.Add("temp-then-copy: ok");
                    return true;
                }
                catch (System.Exception ex)
                {
                    attempts.Add(DescribeSaveFailure(ex, "temp-then-copy"));
                }
            }

            detail = "存盘失败（已尝试原版本/重试/当前版本/临时文件）：";
            try
            {
                var dirRoot = Path.GetDirectoryName(targetPath);
                if (dirRoot != null)
                {
                    var drive = new DriveInfo(Path.GetPathRoot(dirRoot));
                    // Free bytes are divided by 1024 three times and shown with one decimal. For
                    // example, 5368709120 bytes appears as 5.0 GB.
                    detail += string.Format("目标盘 {0} 剩余 {1:N1} GB；", drive.Name, drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0);
                }
            }
            catch { }
            // Each attempt's description is separated by " | ", in the order the attempts were
            // made.
            detail += string.Join(" | ", attempts.ToArray());
            // The same detail is appended to drarazo-batch-debug.log in the temp folder; a
            // failure to log is ignored.
            try
            {
                // 弹窗吞掉命令行里的异常细节，把它原样写到 %TEMP%，用户能直接读到 GstarCAD 真实报错。
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log"),
                    string.Format("[{0}] SAVE-FAIL target={1} sameVersionTried={2}{3}{4}", DateTime.Now.ToString("HH:mm:ss"), targetPath, sameVersionTried, Environment.NewLine, detail + Environment.NewLine));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// File.Replace swaps the staging file into targetPath and moves the previous target to
        /// backupPath, with metadata errors not ignored. On failure nothing is deleted here, and
        /// detail names both paths so the user can recover by hand.
        /// </summary>
        private static bool TryReplaceOriginal(string stagingPath, string targetPath, out string detail)
        {
            detail = string.Empty;
            // The backup name adds a seconds-resolution local timestamp plus a GUID, so two
            // replacements within the same second still get different backup files.
            string backupPath = targetPath + ".drarazo-bak-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Replace(stagingPath, targetPath, backupPath, false);
                return true;
            }
            catch (System.Exception ex)
            {
                detail = DescribeSaveFailure(ex, "atomic-replace") + "；暂存结果保留于：" + stagingPath + "；备份路径：" + backupPath;
                return false;
            }
        }

        /// <summary>
        /// Builds "label: full type name: message", adds the GstarCAD ErrorStatus when the
        /// exception is a GstarCAD runtime exception, then caps the text at 240 characters.
        /// </summary>
        private static string DescribeSaveFailure(System.Exception ex, string label)
        {
            if (ex == null)
            {
                return label + ": <null>";
            }

            string detail = label + ": " + ex.GetType().FullName + ": " + ex.Message;
            Gssoft.Gscad.Runtime.Exception acEx = ex as Gssoft.Gscad.Runtime.Exception;
            if (acEx != null)
            {
                detail += " [ErrorStatus=" + acEx.ErrorStatus.ToString() + "]";
            }
            return ShortenForReport(detail, 240);
        }

        /// <summary>
        /// Makes text fit on one report line and caps its length.
        /// </summary>
        internal static string ShortenForReport(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Each CR and each LF becomes its own space, so "a\r\nb" becomes "a  b". Outer
            // whitespace is then trimmed.
            string clean = text.Replace("\r", " ").Replace("\n", " ").Trim();
            // The ellipsis is added after max characters, so a 300-character input with max 240
            // comes back 241 characters long.
            return clean.Length <= max ? clean : clean.Substring(0, max) + "…";
        }

        /// <summary>
        /// Strict confirmation. Only an OK result whose keyword is Y (any case) returns true. N, an
        /// empty reply, cancel, a null result or any exception all return false, and the offered
        /// default is N.
        /// </summary>
        private static bool AskExplicitBatchYes(Editor ed, string message)
        {
            try
            {
                PromptKeywordOptions opts = new PromptKeywordOptions(message);
                opts.Keywords.Add("Y");
                opts.Keywords.Add("N");
                opts.Keywords.Default = "N";
                opts.AllowNone = true;
                PromptResult res = ed.GetKeywords(opts);
                return res != null && res.Status == PromptStatus.OK && string.Equals(res.StringResult, "Y", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike AskExplicitBatchYes, any OK keyword other than "N" counts as yes. A non-OK status
        /// or an exception falls back to defaultYes.
        /// </summary>
        private static bool AskYesNo(Editor ed, string message, bool defaultYes)
        {
            try
            {
                PromptKeywordOptions opts = new PromptKeywordOptions(message);
                opts.Keywords.Add("Y");
                opts.Keywords.Add("N");
                opts.Keywords.Default = defaultYes ? "Y" : "N";
                opts.AllowNone = true;
                PromptResult res = ed.GetKeywords(opts);
                return res.Status == PromptStatus.OK ? res.StringResult != "N" : defaultYes;
            }
            catch { return defaultYes; }
        }

        /// <summary>
        /// The key covers language pair, domain, write mode, position, height scale, colour and
        /// glossary use, plus a salt. Changing any of them yields a different hash, so older
        /// markers stop matching and the file is processed again.
        /// </summary>
        private static string BuildBatchConfigHash(TranslationOptions options)
        {
            string key = string.Join("|",
                options.SourceLang, options.TargetLang, options.Domain,
                options.WriteMode.ToString(), options.Position.ToString(),
                options.HeightScale.ToString("0.00"), options.ColorIndex.ToString(),
                options.EnableLocalGlossary ? "1" : "0", BatchConfigHashSalt);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // Takes the SHA-256 digest as uppercase hex with dashes removed and keeps the
                // first 16 characters, which is 64 bits of the hash.
                return BitConverter.ToString(raw).Replace("-", string.Empty).Substring(0, 16);
            }
        }

        /// <summary>
        /// Returns a plan for one file without changing the file. If a marker with this hash is
        /// present and overwrite is false, the plan returns early with AlreadyDone. Any error while
        /// reading or scanning sets OpenFailed and keeps whatever fields were already filled.
        /// </summary>
        private BatchFilePlan PrescanFile(string path, TranslationOptions options, string configHash, bool overwrite)
        {
            BatchFilePlan plan = new BatchFilePlan { FilePath = path, FileName = Path.GetFileName(path) };
            // 不在本会话打开的文件：独立 Database，只读取，结束立即释放。
            Database db = null;
            try
            {
                // The arguments create an empty database with no document attached, ready for
                // ReadDwgFile.
                db = new Database(false, true);
                // Read-and-share mode lets the file be scanned even while other processes hold it
                // open for reading.
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndReadShare, false, null);
                if (!overwrite && HasBatchMarker(db, configHash))
                {
                    plan.AlreadyDone = true;
                    return plan;
                }

                ObjectId[] allIds = CollectAllTextIds(db);
                // The whole drawing's entity ids are fed to the same extractor used for user
                // selections.
                ScanExtractionResult scan = SelectionTextExtractor.ExtractFromSelection(db, allIds, true);
                plan.BlockSkipSummary = scan.GetBlockSkipSummary();
                List<TranslationUnit> mergeUnits = new List<TranslationUnit>();
                if (scan.TranslationUnits != null)
                {
                    foreach (TranslationUnit scanUnit in scan.TranslationUnits)
                    {
                        // Null units are dropped, and each remaining unit goes through
                        // CloneTranslationUnit before merging.
                        if (scanUnit != null) mergeUnits.Add(CloneTranslationUnit(scanUnit));
                    }
                }
                List<TranslationUnit> units = mergeUnits;
                ContractMergeOptions contractMergeOptions = new ContractMergeOptions { RulingLines = scan.RulingLines };
                // Merging runs in three steps: words on a row are joined, a merge graph is built
                // using the scanned ruling lines, and the units are clustered by that graph into
                // the final list.
                units = ContractMergeGraphBuilder.JoinRowWords((IEnumerable<TranslationUnit>)units, contractMergeOptions);
                MergeGraph contractGraph = ContractMergeGraphBuilder.BuildGraph((IEnumerable<TranslationUnit>)units, contractMergeOptions);
                List<TranslationUnit> finalTranslationUnits = ContractMergeGraphBuilder.ClusterUnits((IEnumerable<TranslationUnit>)units, contractGraph);
                bool directWriteMode = options.WriteMode == WritebackMode.DirectReplace;
                List<TranslationUnit> quoteUnits = new List<TranslationUnit>();
                int protectedAttrCount = 0;
                int attributeDefinitionCount = 0;
                // Order matters in this filter. Structural skips come first, then the translate
                // decision, then the manual-review check. Only units that pass all three get
                // format protection and are quoted.
                foreach (TranslationUnit unit in finalTranslationUnits)
                {
                    if (unit == null) continue;
                    // In direct-replace mode, dimensions and table cells are dropped without being
                    // counted in either skip total.
                    if ((unit.UnitType == TranslationUnitType.Dimension || unit.UnitType == TranslationUnitType.TableCell) && directWriteMode) continue;
                    if (unit.UnitType == TranslationUnitType.AttributeDefinition)
                    {
                        attributeDefinitionCount++;
                        continue;
                    }

                    // Title-block attributes are counted as protected and skipped in
                    // direct-replace mode, or when SafeSingleLineAttribute rejects them.
                    if (unit.UnitType == TranslationUnitType.TitleBlockAttribute && (directWriteMode || !SafeSingleLineAttribute(db, unit)))
                    {
                        protectedAttrCount++;
                        continue;
                    }
                    ContractTranslationDecisionEngine.Apply(unit, options.TargetLang, options.SourceLang);
                    if (unit.ShouldTranslate != ShouldTranslateDecision.Yes)
                    {
                        continue;
                    }
                    // Units flagged for manual review are left out of the quote. Only attribute
                    // kinds add to the skip counters; other kinds are dropped uncounted.
                    if (ContractWritebackPlanBuilder.RequiresManualReview(unit, directWriteMode))
                    {
                        if (unit.UnitType == TranslationUnitType.TitleBlockAttribute) protectedAttrCount++;
                        else if (unit.UnitType == TranslationUnitType.AttributeDefinition) attributeDefinitionCount++;
                        continue;
                    }
                    ContractTranslationItemMapper.ApplyFormatProtection(unit);
                    quoteUnits.Add(unit);
                }
                plan.SkippedAttributeCount = protectedAttrCount;
                plan.SkippedAttributeDefinitionCount = attributeDefinitionCount;

                try
                {
                    // The main estimate uses the API payloads built from the quotable units.
                    QuoteEstimateResult quote = TranslationQuoteEstimator.Estimate((IEnumerable<ApiItemPayload>)ContractTranslationItemMapper.PrepareApiPayloads((IEnumerable<TranslationUnit>)quoteUnits));
                    plan.BillableChars = quote.BillableChars;
                    plan.EstPoints = quote.QuotedPoints;
                    plan.StandardPoints = quote.StandardPoints;
                }
                catch (System.Exception)
                {
                    // If the estimator throws, characters are counted locally instead. Each
                    // distinct stripped text, compared by ordinal, is counted once, and the plan
                    // is marked approximate.
                    int fallbackChars = 0;
                    HashSet<string> fallbackSeen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (TranslationUnit unit in quoteUnits)
                    {
                        string sourceText = string.IsNullOrEmpty(unit.ProtectedText) ? (unit.SourceText ?? string.Empty) : unit.ProtectedText;
                        string stripped = TranslationQuoteEstimator.StripFormatMarkers(sourceText);
                        if (fallbackSeen.Add(stripped))
                        {
                            fallbackChars += TextFilter.CountBillableCharacters(stripped);
                        }
                    }

                    plan.BillableChars = fallbackChars;
                    plan.EstPoints = TranslationQuoteEstimator.PointsForChars(fallbackChars);
                    // Standard points are one per started 100 characters. For example, 250
                    // characters give ceil(2.5) = 3 points, and 0 characters give 0.
                    plan.StandardPoints = fallbackChars > 0 ? (int)Math.Ceiling(fallbackChars / 100.0) : 0;
                    plan.EstimateApproximate = true;
                }
            }
            catch
            {
                plan.OpenFailed = true;
            }
            finally
            {
                // The private database is always disposed, and an error while disposing is ignored
                // so the plan is still returned.
                try { if (db != null) db.Dispose(); } catch { }
            }
            return plan;
        }

        /// <summary>
        /// Despite the name, this returns the ids of every entity in model space and in each
        /// paper-space layout. Blocks that only define content, such as block definitions, are
        /// skipped.
        /// </summary>
        private static ObjectId[] CollectAllTextIds(Database db)
        {
            // 收集模型空间与各图纸空间中的全部实体，交给现有选择集提取管线处理。
            List<ObjectId> ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) return ids.ToArray();
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = null;
                        try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; } catch { continue; }
                        if (btr == null || btr.IsErased) continue;
                        // Layout blocks are matched by name, case-insensitively: "*Model_Space"
                        // exactly, and any name starting with "*Paper_Space" (the first layout and
                        // its numbered siblings).
                        if (!btr.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase) && !btr.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        foreach (ObjectId entId in btr)
                        {
                            if (!entId.IsNull) ids.Add(entId);
                        }
                    }
                    tr.Commit();
                }
                catch { }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Reports whether the marker Xrecord holds a complete or partial entry for this exact
        /// hash. Any missing piece, or any exception, yields false.
        /// </summary>
        private static bool HasBatchMarker(Database db, string configHash)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null || !nod.Contains(BatchMarkerDictKey))
                    {
                        return false;
                    }

                    ObjectId markerId = nod.GetAt(BatchMarkerDictKey);
                    Xrecord markerRecord = tr.GetObject(markerId, OpenMode.ForRead) as Xrecord;
                    if (markerRecord == null || markerRecord.Data == null)
                    {
                        return false;
                    }

                    foreach (TypedValue tv in markerRecord.Data)
                    {
                        string value = tv.Value as string;
                        // The prefix ends with "|" after the hash, so a hash that is only the
                        // start of a longer stored value cannot match. Partial entries count as
                        // done in the same way as complete ones.
                        if (value != null && (value.StartsWith("DRARAZO_BATCH|" + configHash + "|", StringComparison.Ordinal) ||
                            value.StartsWith("DRARAZO_BATCH_PARTIAL|" + configHash + "|", StringComparison.Ordinal)))
                        {
                            return true;
                        }
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Replaces any existing marker with a single text entry of the form prefix|hash|UTC
        /// timestamp. Passing complete as false writes the partial prefix, which HasBatchMarker
        /// still treats as processed. The database must be writable, because the dictionary is
        /// opened for write.
        /// </summary>
        private static void StampBatchMarker(Database db, string configHash, bool complete = true)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (nod == null) return;
                if (nod.Contains(BatchMarkerDictKey))
                {
                    try
                    {
                        ObjectId oldId = nod.GetAt(BatchMarkerDictKey);
                        DBObject old = tr.GetObject(oldId, OpenMode.ForWrite);
                        // The old marker is erased before SetAt so the dictionary key ends up
                        // pointing at the new record. Errors while erasing are ignored.
                        if (old != null && !old.IsErased) old.Erase();
                    }
                    catch { }
                }
                using (Xrecord marker = new Xrecord())
                {
                    // The "o" format writes a round-trip ISO 8601 UTC time, which records when the
                    // file was stamped.
                    marker.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, (complete ? "DRARAZO_BATCH|" : "DRARAZO_BATCH_PARTIAL|") + configHash + "|" + DateTime.UtcNow.ToString("o")));
                    nod.SetAt(BatchMarkerDictKey, marker);
                    tr.AddNewlyCreatedDBObject(marker, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Lists the input files for a batch under the folder, including subfolders when includeSub
        /// is set, using BatchPathPolicy's rules.
        /// </summary>
        private static List<string> EnumerateBatchInputs(string folder, bool includeSub)
        {
            return BatchPathPolicy.EnumerateInputs(folder, includeSub);
        }
}
}
