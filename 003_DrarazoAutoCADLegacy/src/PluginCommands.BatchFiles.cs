/*
 * Provides the batch helpers for pre-scanning, saving and marking drawings, plus the prompts and
 * failure text that go with them. PrescanFile opens a DWG in a side database and checks
 * HasBatchMarker with a hash from BuildBatchConfigHash. If the drawing is not already marked, it
 * collects layout-space ids with CollectAllTextIds, filters and merges the extracted units, and
 * estimates their cost. StampBatchMarker writes the Xrecord that HasBatchMarker later matches, so
 * both must use the same key, prefixes and hash. TrySaveDrawing and TryReplaceOriginal report
 * failures through DescribeSaveFailure, which caps text via ShortenForReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Writes a message to the command line.
        /// Silently ignored when no editor is available.
        /// </summary>
        private static void BWrite(Autodesk.AutoCAD.EditorInput.Editor ed, string message)
        {
            // Tries the supplied editor first; if it is null or WriteMessage throws, control falls
            // through to the active document's editor instead of propagating.
            try
            {
                // The early return keeps the message from being written a second time by the
                // fallback below.
                if (ed != null) { ed.WriteMessage(message); return; }
            }
            catch { }

            // Fallback: find the active document's editor
            try
            {
                // If no document is active, nothing is written and no error is raised.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Editor != null)
                    doc.Editor.WriteMessage(message);
            }
            catch { }
        }

        /// <summary>
        /// Tries up to four saves in order and stops at the first success: original version, the
        /// same after a 400 ms pause, DwgVersion.Current, and, unless skipTempFallback is set, a
        /// temp-file save copied onto the target. Each failure adds a DescribeSaveFailure entry to
        /// the log. When all attempts fail, detail receives the log and a free-space figure, and
        /// the same text is appended to a debug file.
        /// </summary>
        private static bool TrySaveDrawing(Autodesk.AutoCAD.DatabaseServices.Database db, string targetPath,
            out string detail, bool skipTempFallback = false)
        {
            detail = string.Empty;
            var log = new System.Collections.Generic.List<string>();

            // Target directory, used for the disk-space diagnostic.
            string dir = null;
            // GetDirectoryName can throw on a malformed path; dir then stays null and the
            // free-space part of the report is skipped.
            try { dir = System.IO.Path.GetDirectoryName(targetPath); } catch { }

            // Attempt 1: Database.SaveAs with original version.
            bool sameVersionAttempted = false;
            try
            {
                db.SaveAs(targetPath, db.OriginalFileVersion);
                return true;
            }
            catch (System.Exception ex1)
            {
                sameVersionAttempted = true;
                // Code after this block is reached only when the first save threw.
                log.Add(DescribeSaveFailure(ex1, "same-version"));
            }

            // Attempt 1b: brief retry after a short pause.
            try
            {
                // Repeats the identical save after 400 ms, so a failure that clears within that
                // pause still saves in the original version.
                System.Threading.Thread.Sleep(400);
                db.SaveAs(targetPath, db.OriginalFileVersion);
                log.Add("same-version-retry: ok");
                return true;
            }
            catch (System.Exception e1b)
            {
                log.Add(DescribeSaveFailure(e1b, "same-version-retry"));
            }

            // Attempt 2: Database.SaveAs with the latest format.
            try
            {
                // Reached only after both original-version attempts threw; a success here stores
                // the file in the current DWG format rather than its original one.
                db.SaveAs(targetPath, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                log.Add("current-version: ok");
                return true;
            }
            catch (System.Exception ex2)
            {
                log.Add(DescribeSaveFailure(ex2, "current-version"));
            }

            // Attempt 3: save to %TEMP%, then copy onto the target.
            if (!skipTempFallback)
            {
                try
                {
                    // The GUID in the name keeps repeated or concurrent fallbacks from colliding
                    // in the shared temp folder.
                    string tmp = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "drarazo-save-" + System.Guid.NewGuid().ToString("N") + ".dwg");
                    db.SaveAs(tmp, db.OriginalFileVersion);
                    System.IO.File.Copy(tmp, targetPath, overwrite: true);
                    // A failed cleanup is ignored, because the copy onto the target has already
                    // succeeded.
                    try { System.IO.File.Delete(tmp); } catch { }
                    log.Add("temp-then-copy: ok");
                    return true;
                }
                catch (System.Exception ex3)
                {
                    log.Add(DescribeSaveFailure(ex3, "temp-then-copy"));
                }
            }

            // Final diagnostic dump.
            detail = "存盘失败（已尝试原版本/重试/当前版本/临时文件）：";
            // The free-space note is added only when a directory was resolved, and any DriveInfo
            // error just omits it.
            if (dir != null)
            {
                try
                {
                    // Bytes are divided by 1024 three times to get GB; for example 53,687,091,200
                    // bytes prints as 50.0 with the N1 format.
                    var drv = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(dir));
                    detail += string.Format("目标盘 {0} 剩余 {1:N1} GB；",
                        drv.Name, drv.AvailableFreeSpace / 1024.0 / 1024 / 1024);
                }
                catch { }
            }
            // Log entries are joined with " | " so the whole diagnostic stays on one line.
            detail += string.Join(" | ", log.ToArray());

            // Also append the failure log to a debug file in %TEMP%.
            try
            {
                // Only the local time of day is recorded, not the date.
                var ts = DateTime.Now.ToString("HH:mm:ss");
                string logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drarazo-batch-debug.log");
                // Writes a header line with the target and flag, then detail on the next line; any
                // I/O error is swallowed, so logging never changes the false result.
                System.IO.File.AppendAllText(logFile, string.Format(
                    "[{0}] SAVE-FAIL target={1} sameVersionTried={2}{3}{4}",
                    ts, targetPath, sameVersionAttempted, System.Environment.NewLine,
                    detail + System.Environment.NewLine));
            }
            catch { }

            return false;
        }

        /// <summary>Atomically replaces the original drawing from a finished staging file.</summary>
        private static bool TryReplaceOriginal(string stagingPath, string targetPath, out string detail)
        {
            detail = string.Empty;
            // Combines a local timestamp to the second with a GUID, so two replacements in the
            // same second still get distinct backup names.
            string backupPath = targetPath + ".drarazo-bak-" + DateTime.Now.ToString("yyyyMMddHHmmss") +
                                "-" + Guid.NewGuid().ToString("N");
            try
            {
                // On success the staging file takes the target's place and the previous target is
                // kept at backupPath.
                File.Replace(stagingPath, targetPath, backupPath, ignoreMetadataErrors: false);
                return true;
            }
            catch (Exception ex)
            {
                // Both paths are named in detail so the staging result and any backup can be found
                // by hand.
                detail = DescribeSaveFailure(ex, "atomic-replace") +
                         "；暂存结果保留于：" + stagingPath + "；备份路径：" + backupPath;
                return false;
            }
        }

        /// <summary>
        /// Produces "label: TypeFullName: Message", with the ErrorStatus appended for AutoCAD
        /// runtime exceptions, capped at 240 characters.
        /// </summary>
        private static string DescribeSaveFailure(System.Exception ex, string label)
        {
            if (ex == null) return label + ": <null>";
            string msg = label + ": " + ex.GetType().FullName + ": " + ex.Message;
            // ErrorStatus exists only on the AutoCAD exception type, so it is read only after the
            // type check succeeds.
            var arx = ex as Autodesk.AutoCAD.Runtime.Exception;
            if (arx != null)
            {
                msg += " [ErrorStatus=" + arx.ErrorStatus.ToString() + "]";
            }
            return ShortenForReport(msg, 240);
        }

        /// <summary>Shorten a long message to make command-line and CSV rows readable.
        /// Newlines are replaced with spaces so a multi-line exception report stays on one row.</summary>
        internal static string ShortenForReport(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Trimming after the replacement also removes trailing line breaks.
            string s = text.Replace("\r", " ").Replace("\n", " ").Trim();
            // With max 10, "abc\r\ndef ghij" becomes "abc  def ghij" (13 chars) and is cut to "abc
            // def g…"; a shortened result is max plus one characters long.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Returns true only for an explicit Y. Enter, where the default is N, as well as cancel,
        /// any non-OK status and any exception all yield false.
        /// </summary>
        private static bool AskExplicitBatchYes(Autodesk.AutoCAD.EditorInput.Editor ed, string message)
        {
            try
            {
                var opts = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(message);
                opts.Keywords.Add("Y");
                opts.Keywords.Add("N");
                opts.Keywords.Default = "N";
                opts.AllowNone = true;
                var result = ed.GetKeywords(opts);
                return result != null
                    && result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                    && string.Equals(result.StringResult, "Y", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Any non-OK status or exception returns defaultYes; on OK, every answer except "N" counts
        /// as yes.
        /// </summary>
        private static bool AskYesNo(Autodesk.AutoCAD.EditorInput.Editor ed, string message, bool defaultYes)
        {
            try
            {
                var opts = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(message);
                opts.Keywords.Add("Y");
                opts.Keywords.Add("N");
                opts.Keywords.Default = defaultYes ? "Y" : "N";
                opts.AllowNone = true;
                var result = ed.GetKeywords(opts);
                if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return defaultYes;
                return result.StringResult != "N";
            }
            catch { return defaultYes; }
        }

        /// <summary>Batch config fingerprint: first 16 hex digits of a SHA-256 over the
        /// languages, domain, write settings, glossary switch and salt.</summary>
        private static string BuildBatchConfigHash(TranslationOptions options)
        {
            // Fields are joined with "|" in a fixed order. Changing any value, the order or the
            // salt produces a new hash, so markers stamped under the old one stop matching in
            // HasBatchMarker. HeightScale is rounded to two decimals, so 1.004 and 1.0 both give
            // "1.00" and hash the same.
            string raw = string.Join("|", new string[]
            {
                options.SourceLang,
                options.TargetLang,
                options.Domain,
                options.WriteMode.ToString(),
                options.Position.ToString(),
                options.HeightScale.ToString("0.00"),
                options.ColorIndex.ToString(),
                options.EnableLocalGlossary ? "1" : "0",
                BatchConfigHashSalt
            });
            using (var sha = SHA256.Create())
            {
                // BitConverter yields dash-separated pairs; without dashes there are 64 hex
                // digits, of which the first 16 (8 digest bytes) are kept.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                    .Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>Pre-scan and estimate a single read-only file (does not modify the drawing).</summary>
        private BatchFilePlan PrescanFile(string path, TranslationOptions options, string configHash, bool overwrite)
        {
            // The plan is returned on every path; counts left unset stay at their defaults.
            var plan = new BatchFilePlan { FilePath = path, FileName = Path.GetFileName(path) };
            Database db = null;
            try
            {
                // The side database is built without default drawing content and without a
                // document, then read with read-share access.
                db = new Database(false, true);
                db.ReadDwgFile(path, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndReadShare, false, null);

                // Without overwrite, a full or partial marker for this hash returns at once,
                // leaving the estimate fields unset.
                if (!overwrite && HasBatchMarker(db, configHash))
                {
                    // Already marked for this config: no re-estimate needed.
                    plan.AlreadyDone = true;
                    return plan;
                }

                var ids = CollectAllTextIds(db);
                var extraction = SelectionTextExtractor.ExtractFromSelection(
                    db, ids, includeNestedInBlockReferences: true);
                plan.BlockSkipSummary = extraction.GetBlockSkipSummary();

                var extractedUnits = new System.Collections.Generic.List<TranslationUnit>();
                // Null units are dropped and each kept unit is cloned before the merge steps.
                if (extraction.TranslationUnits != null)
                    foreach (var u in extraction.TranslationUnits)
                        if (u != null) extractedUnits.Add(CloneTranslationUnit(u));

                // Merge pipeline: join row words, build the merge graph, cluster units.
                var mergeOpts = new ContractMergeOptions { RulingLines = extraction.RulingLines };
                // Order matters: the graph is built from the joined list, and clustering needs
                // that same list and graph together.
                extractedUnits = ContractMergeGraphBuilder.JoinRowWords(extractedUnits, mergeOpts);
                var graph = ContractMergeGraphBuilder.BuildGraph(extractedUnits, mergeOpts);
                var clustered = ContractMergeGraphBuilder.ClusterUnits(extractedUnits, graph);

                // In Marker mode, tables and mleaders are dropped without counting, and every
                // attribute is counted as skipped.
                bool markeroEnabled = options.WriteMode == WritebackMode.Marker;
                var translatable = new System.Collections.Generic.List<TranslationUnit>();
                int skipAttrs = 0, reviewAttrDefs = 0;
                // Each unit passes, in order, the null check, the mode exclusions,
                // attribute-definition counting, the attribute safety check, the decision engine
                // and the manual-review check. Only survivors get format protection and count
                // toward the quote.
                foreach (var cUnit in clustered)
                {
                    if (cUnit == null) continue;
                    if ((cUnit.UnitType == TranslationUnitType.Table ||
                         cUnit.UnitType == TranslationUnitType.MLeader) && markeroEnabled)
                        continue;
                    if (cUnit.UnitType == TranslationUnitType.AttributeDefinition) { reviewAttrDefs++; continue; }
                    if (cUnit.UnitType == TranslationUnitType.Attribute)
                    {
                        if (markeroEnabled || !SafeSingleLineAttribute(db, cUnit)) { skipAttrs++; continue; }
                    }
                    ContractTranslationDecisionEngine.Apply(cUnit, options.TargetLang, options.SourceLang);
                    if (cUnit.ShouldTranslate != ShouldTranslateDecision.Translate) continue;
                    if (ContractWritebackPlanBuilder.RequiresManualReview(cUnit, markeroEnabled))
                    {
                        // Manual-review units are counted only when they are attributes or
                        // attribute definitions; others are dropped silently.
                        if (cUnit.UnitType == TranslationUnitType.Attribute) skipAttrs++;
                        else if (cUnit.UnitType == TranslationUnitType.AttributeDefinition) reviewAttrDefs++;
                        continue;
                    }
                    ContractTranslationItemMapper.ApplyFormatProtection(cUnit);
                    translatable.Add(cUnit);
                }
                plan.SkippedAttributeCount = skipAttrs;
                plan.SkippedAttributeDefinitionCount = reviewAttrDefs;

                try
                {
                    var quote = TranslationQuoteEstimator.Estimate(
                        ContractTranslationItemMapper.PrepareApiPayloads(translatable));
                    plan.BillableChars = quote.BillableChars;
                    plan.EstPoints = quote.QuotedPoints;
                    plan.StandardPoints = quote.StandardPoints;
                }
                catch (Exception)
                {
                    // Estimator failed: coarse estimate from the same translatable units.
                    int rawBillable = 0;
                    // The fallback counts each distinct stripped text once under ordinal
                    // comparison. Standard points are one per started 100 characters, e.g. 250
                    // characters gives ceiling(2.5) = 3.
                    var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                    foreach (TranslationUnit cUnit in translatable)
                    {
                        // ProtectedText is preferred whenever it is non-empty, with SourceText or
                        // an empty string as the fallback.
                        string rawSourceText = string.IsNullOrEmpty(cUnit.ProtectedText)
                            ? cUnit.SourceText ?? string.Empty
                            : cUnit.ProtectedText;
                        string text = TranslationQuoteEstimator.StripFormatMarkers(rawSourceText);
                        if (seen.Add(text))
                            rawBillable += TextFilter.CountBillableCharacters(text);
                    }
                    plan.BillableChars = rawBillable;
                    plan.EstPoints = TranslationQuoteEstimator.PointsForChars(rawBillable);
                    plan.StandardPoints = rawBillable > 0 ? (int)Math.Ceiling(rawBillable / 100.0) : 0;
                    // Marks the figures as coarse so the caller can tell them apart from an
                    // estimator result.
                    plan.EstimateApproximate = true;
                }
            }
            catch
            {
                // Any exception outside the estimator block, including a failed read, marks the
                // file OpenFailed even if some plan fields were already set.
                plan.OpenFailed = true;
            }
            finally
            {
                // Runs on every path, including the early AlreadyDone return, so the side database
                // is always released.
                try { if (db != null) db.Dispose(); } catch { }
            }
            return plan;
        }

        /// <summary>
        /// Lists every non-null object id in model space and in each record whose name starts with
        /// *Paper_Space, all matched case-insensitively; entities in other block definitions are
        /// not listed directly.
        /// </summary>
        private static ObjectId[] CollectAllTextIds(Database db)
        {
            var ids = new System.Collections.Generic.List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) return ids.ToArray();
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = null;
                        try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; }
                        catch { continue; }
                        if (btr == null || btr.IsErased) continue;
                        if (!btr.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase)
                            && !btr.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                            continue;
                        foreach (ObjectId objId in btr)
                        {
                            if (!objId.IsNull) ids.Add(objId);
                        }
                    }
                    // If anything throws, the catch swallows it and the ids gathered so far are
                    // still returned.
                    tr.Commit();
                }
                catch { }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Returns true if any string value in the marker Xrecord starts with the full or partial
        /// prefix, the hash and a trailing "|". The trailing "|" keeps one hash from matching as a
        /// prefix of another. Any error returns false, so an unreadable marker counts as not done.
        /// </summary>
        private static bool HasBatchMarker(Database db, string configHash)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ns = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    // Returning inside the using disposes the read-only transaction uncommitted.
                    if (ns == null || !ns.Contains(BatchMarkerDictKey)) return false;
                    var xrId = ns.GetAt(BatchMarkerDictKey);
                    var xr = tr.GetObject(xrId, OpenMode.ForRead) as Xrecord;
                    if (xr == null || xr.Data == null) return false;
                    foreach (TypedValue tv in xr.Data)
                    {
                        string v = tv.Value as string;
                        if (v != null && (v.StartsWith("DRARAZO_BATCH|" + configHash + "|", StringComparison.Ordinal)
                            || v.StartsWith("DRARAZO_BATCH_PARTIAL|" + configHash + "|", StringComparison.Ordinal))) return true;
                    }
                    tr.Commit();
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replaces any existing marker with one entry in the form "DRARAZO_BATCH|hash|UTC time",
        /// or the PARTIAL variant, which HasBatchMarker matches by prefix. Errors outside the erase
        /// step propagate to the caller.
        /// </summary>
        private static void StampBatchMarker(Database db, string configHash, bool complete = true)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The dictionary is opened for write; if it is not a DBDictionary the method
                // returns and no marker is written.
                var ns = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (ns == null) return;
                if (ns.Contains(BatchMarkerDictKey))
                {
                    try
                    {
                        var oldId = ns.GetAt(BatchMarkerDictKey);
                        var oldObj = tr.GetObject(oldId, OpenMode.ForWrite);
                        // An erase failure is ignored, and the SetAt below still writes the key.
                        if (oldObj != null && !oldObj.IsErased) oldObj.Erase();
                    }
                    catch { }
                }
                using (var xr = new Xrecord())
                {
                    // The timestamp uses the round-trip "o" format in UTC, after the prefix and
                    // hash that HasBatchMarker checks.
                    xr.Data = new ResultBuffer(new TypedValue(
                        (int)DxfCode.Text,
                        (complete ? "DRARAZO_BATCH|" : "DRARAZO_BATCH_PARTIAL|") + configHash + "|" + DateTime.UtcNow.ToString("o")));
                    // SetAt puts the record in the dictionary and AddNewlyCreatedDBObject
                    // registers it with the transaction; both precede Commit so the record is
                    // stored.
                    ns.SetAt(BatchMarkerDictKey, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                tr.Commit();
            }
        }

        private static System.Collections.Generic.List<string> EnumerateBatchInputs(string folder, bool includeSub)
        {
            // Input discovery, including subfolder handling, is left entirely to BatchPathPolicy.
            return BatchPathPolicy.EnumerateInputs(folder, includeSub);
        }
    }
}
