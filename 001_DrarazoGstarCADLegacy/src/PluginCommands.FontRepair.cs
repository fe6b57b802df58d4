/*
 * Diagnoses and repairs missing fonts in drawings, changing nothing until the user confirms. It
 * scans the text styles and, in deep mode, every text object's character codes. From that scan it
 * builds proposed fixes plus items with no safe candidate, and prints a report. For the current
 * drawing, fixes are applied in one transaction on the locked document, then the drawing is
 * regenerated but not saved. For a folder, each DWG is first diagnosed read-only in a side
 * database. After one confirmation, every pending file is reopened for writing, re-diagnosed,
 * repaired and saved over itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.DatabaseServices.Filters;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Command entry. It asks for the repair mode, reports the choice, and always works on the
        /// active drawing only.
        /// </summary>
        [CommandMethod("MSFONT")]
        public void RepairFonts()
        {
            var doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            FWrite(ed, "\n[墨鼠CAD-字体] 字体诊断与修复（先诊断出报告，确认后才修改图纸）");
            // Only an answer equal to D, in any case, selects deep scan. Any other answer,
            // including the S default, gives style-level repair.
            bool deepScan = string.Equals(
                AskChoice(ed, "\n[墨鼠CAD-字体] 修复方式 [样式(S)/深度(D)] <样式>", "S", "D", "S"),
                "D", StringComparison.OrdinalIgnoreCase);
            if (deepScan)
                FWrite(ed, "\n[墨鼠CAD-字体] 已选深度扫描：会逐条检查文字字形，大图可能较慢。");
            else
                FWrite(ed, "\n[墨鼠CAD-字体] 已选样式修复：只改缺字体的文本样式，引用该样式的文字立即生效。");
            RepairFontsInCurrentDrawing(ed, doc, deepScan);
        }

        /// <summary>
        /// Offers a Yes/No/Cancel choice between the whole folder and the current drawing. Both
        /// branches pass deepScan false, so this path is always style-level.
        /// </summary>
        private void ChooseFontRepairScope(Gssoft.Gscad.EditorInput.Editor ed, Gssoft.Gscad.ApplicationServices.Document doc)
        {
            System.Windows.MessageBoxResult scope = System.Windows.MessageBoxResult.No;
            // If the message box throws, the method returns without touching any drawing.
            try
            {
                scope = BrandMessageBox.Show(
                    "处理范围：\n\n" +
                    "[是] 整个文件夹（含子目录复选）\n" +
                    "[否] 仅当前图纸\n" +
                    "[取消] 退出",
                    "墨鼠CAD · 字体修复范围",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);
            }
            catch { return; }

            if (scope == System.Windows.MessageBoxResult.Cancel)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 已取消。\n");
                return;
            }

            // Yes goes to the folder flow. Any other result that is not Cancel goes to the current
            // drawing.
            if (scope == System.Windows.MessageBoxResult.Yes)
                RepairFontsInFolder(ed, doc, false);
            else
                RepairFontsInCurrentDrawing(ed, doc, false);
        }

        /// <summary>
        /// Runs scan, fix building, report and confirmation, then applies the fixes in one
        /// transaction. Every exit before the transaction leaves the drawing untouched.
        /// </summary>
        private void RepairFontsInCurrentDrawing(Gssoft.Gscad.EditorInput.Editor ed, Gssoft.Gscad.ApplicationServices.Document doc, bool deepScan)
        {
            Dictionary<ObjectId, TextStyleStat> styles = ScanTextStyles(doc.Database, deepScan);
            List<FontUnfixable> unfixable;
            // Deep mode builds per-text fixes. Style mode rewrites whole styles. Both modes also
            // return the items that have no safe candidate.
            List<FontFix> fixes = deepScan
                ? BuildFontFixes(styles, out unfixable)
                : BuildStyleLevelFontFixes(styles, out unfixable);
            PrintFontDiagnosis(ed, new List<string> { ShortName(doc.Name) }, styles, fixes, unfixable, deepScan);

            // Nothing to fix and nothing to report, so it returns before locking the document.
            if (fixes.Count == 0 && unfixable.Count == 0)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 未发现需要修复的字体问题。\n");
                BrandMessageBox.Show(
                    deepScan
                        ? "未发现可自动处理的字体问题。图纸未修改。\n线条字、代理对象及自定义编码不属于本轮字体检测范围。"
                        : "未发现缺字体的文本样式。图纸未修改。\n若个别文字仍乱码，可再运行 MSFONT 并选「深度」扫描缺字形。",
                    "calravel CAD · 字体检查结果");
                return;
            }

            // Totals AffectedTexts over the unfixable items. This figure is shown as both the
            // style count and the text count in the messages below.
            int unfixableTexts = unfixable.Sum(u => u.AffectedTexts);
            // Counts distinct styles, because deep mode can produce several fixes for one style.
            int affectedStyles = fixes.Select(f => f.StyleId).Distinct().Count();
            // Style-level wording applies only in style mode, and only when every fix rewrites its
            // style in place. In style mode an empty fix list also counts. Example: style mode
            // with one fix whose StyleInPlace is false gives false, so the per-text wording is
            // used.
            bool styleLevel = !deepScan && (fixes.Count == 0 || fixes.All(f => f.StyleInPlace));
            // Null when no unfixable item needs the install hint; the messages then skip it or
            // point to the command-line report.
            string customerHint = BuildCustomerFontInstallHint(unfixable);
            // Problems exist but none can be fixed automatically. It reports them and returns
            // without opening a transaction.
            if (fixes.Count == 0)
            {
                if (styleLevel || !deepScan)
                {
                    FWrite(ed, string.Format("\n[墨鼠CAD-字体] 发现 {0} 个样式需人工核对，均无安全可用候选，已保持原样（未修改图纸）。\n", unfixableTexts));
                    if (!string.IsNullOrEmpty(customerHint))
                        FWrite(ed, "\n[墨鼠CAD-字体] " + customerHint + "\n");
                    BrandMessageBox.Show(
                        string.Format("{0} 个样式需要人工核对，已保持原样。图纸未修改。\n\n{1}", unfixableTexts, string.IsNullOrEmpty(customerHint) ? "原因见命令行报告。" : customerHint),
                        "calravel CAD · 字体检查结果");
                }
                else
                {
                    FWrite(ed, string.Format("\n[墨鼠CAD-字体] 发现 {0} 处文字需人工核对，均无安全可用候选，已保持原样（未修改图纸）。\n", unfixableTexts));
                    if (!string.IsNullOrEmpty(customerHint))
                        FWrite(ed, "\n[墨鼠CAD-字体] " + customerHint + "\n");
                    BrandMessageBox.Show(
                        string.Format("{0} 处文字需要人工核对，已保持原样。图纸未修改。\n\n{1}", unfixableTexts, string.IsNullOrEmpty(customerHint) ? "原因见命令行报告。" : customerHint),
                        "calravel CAD · 字体检查结果");
                }
                return;
            }

            // The per-text prompt shows the total of Targets over all fixes, not the number of fix
            // entries.
            string prompt = styleLevel
                ? string.Format(
                    "诊断报告已列出拟修复的文本样式。\n\n将按样式直接改写 {0} 个缺字体样式（引用这些样式的文字会随样式立即生效）。" +
                    "{1} 个样式无可靠候选或需人工核对，保持原样。{2}\n\n" +
                    "本操作不会自动保存；确认后可按 U 整体撤销。选择“否”或关闭此窗口将保持图纸不变。\n\n确认应用以上字体修复吗？",
                    affectedStyles, unfixableTexts,
                    string.IsNullOrEmpty(customerHint) ? "" : "\n\n" + customerHint)
                : string.Format(
                    "诊断报告已列出拟修复的字体样式、原因和文字数量。\n\n将修改当前图纸中的 {0} 处文字，涉及 {1} 个文本样式。" +
                    "{2} 处无可靠候选或需人工核对的文字会保持原样。{3}\n\n本操作不会自动保存；确认后可按 U 整体撤销。" +
                    "选择“否”或关闭此窗口将保持图纸不变。\n\n确认应用以上字体修复吗？",
                    fixes.Sum(f => f.Targets.Count), affectedStyles, unfixableTexts,
                    string.IsNullOrEmpty(customerHint) ? "" : "\n\n" + customerHint);
            // Starts as No, so a dialog failure or any non-Yes answer cancels the repair.
            System.Windows.MessageBoxResult confirm = System.Windows.MessageBoxResult.No;
            try
            {
                confirm = BrandMessageBox.Show(prompt, "calravel CAD · 确认字体修复",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            }
            catch (System.Exception confirmEx)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 确认窗口未能显示，已取消修复，图纸未修改：" + confirmEx.Message + "\n");
                return;
            }
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 用户未确认，图纸未修改。\n");
                return;
            }

            int repaired;
            try
            {
                // The active document must be locked before it is written. Keeping all fixes in
                // one transaction makes them a single undo step. If ApplyFontFixes throws, Commit
                // is never reached and disposing the transaction rolls its changes back.
                using (doc.LockDocument())
                using (Gssoft.Gscad.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    repaired = ApplyFontFixes(doc.Database, fixes, tr);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 修复过程遇到错误，图纸未自动保存。请核对当前图纸；如需恢复，请在保存前按 U 撤销本次操作：" + ex.Message + "\n");
                BrandMessageBox.Show("字体修复过程遇到错误，图纸未自动保存。请核对图纸状态；如需恢复，请在保存前按 U 撤销本次操作。\n原因见命令行报告。",
                    "calravel CAD · 字体修复结果");
                return;
            }

            // Regen failures are ignored because the fixes are already committed.
            try { doc.Editor.Regen(); } catch { }
            // In style-level mode `repaired` counts styles. Otherwise it counts text objects.
            if (styleLevel)
            {
                string line = string.Format("\n[墨鼠CAD-字体] ✅ 已修复 {0} 个文本样式", repaired);
                if (unfixableTexts > 0)
                    line += string.Format("；{0} 个样式无安全可用候选或需人工核对，已保持原样", unfixableTexts);
                line += "。已执行 REGEN。\n";
                FWrite(ed, line);
                FWrite(ed, "  提示：本操作单事务完成，按 U 可整体撤销。\n");
                if (!string.IsNullOrEmpty(customerHint))
                    FWrite(ed, "  " + customerHint + "\n");
                BrandMessageBox.Show(
                    string.Format("已修复 {0} 个文本样式。\n未修复 {1} 个样式（无可靠候选或需人工核对）。\n图纸未自动保存，按 U 可撤销。{2}",
                        repaired, unfixableTexts,
                        string.IsNullOrEmpty(customerHint) ? "" : "\n\n" + customerHint),
                    "calravel CAD · 字体修复结果");
            }
            else
            {
                string line = string.Format("\n[墨鼠CAD-字体] ✅ 已修复 {0} 处文字（涉及 {1} 个文本样式）", repaired, affectedStyles);
                if (unfixableTexts > 0)
                    line += string.Format("；{0} 处无安全可用候选或需人工核对，已保持原样", unfixableTexts);
                line += "。已执行 REGEN。\n";
                FWrite(ed, line);
                FWrite(ed, "  提示：本操作单事务完成，按 U 可整体撤销。\n");
                if (!string.IsNullOrEmpty(customerHint))
                    FWrite(ed, "  " + customerHint + "\n");
                BrandMessageBox.Show(
                    string.Format("已修复 {0} 处文字。\n未修复 {1} 处（无可靠候选或需人工核对）。\n图纸未自动保存，按 U 可撤销。{2}",
                        repaired, unfixableTexts,
                        string.IsNullOrEmpty(customerHint) ? "" : "\n\n" + customerHint),
                    "calravel CAD · 字体修复结果");
            }
        }

        /// <summary>
        /// Returns null for a null or empty list, or when no item's source font needs the hint.
        /// Otherwise it lists up to six distinct, non-blank style names, compared
        /// case-insensitively, before the recommended install message.
        /// </summary>
        private static string BuildCustomerFontInstallHint(List<FontUnfixable> unfixable)
        {
            if (unfixable == null || unfixable.Count == 0)
                return null;
            bool needsHint = unfixable.Any(u => FontRepairGuards.NeedsCustomerFontInstallHint(u.From));
            if (!needsHint)
                return null;
            var samples = unfixable
                .Where(u => FontRepairGuards.NeedsCustomerFontInstallHint(u.From))
                .Select(u => u.StyleName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToList();
            // The "etc." suffix compares against the full unfixable count. Example: 8 unfixable
            // items giving 6 sample names adds the suffix; 3 items with 3 names do not.
            string head = samples.Count == 0 ? "" :
                "涉及样式：" + string.Join("、", samples) + (unfixable.Count > samples.Count ? " 等" : "") + "。\n";
            return head + FontRepairGuards.RecommendedCustomerInstallMessage();
        }

        /// <summary>
        /// Batch flow in two passes. The first pass only reads and reports. After one confirmation,
        /// the second pass reopens each file with fixes exclusively, repairs it and saves it.
        /// </summary>
        private void RepairFontsInFolder(Gssoft.Gscad.EditorInput.Editor ed, Gssoft.Gscad.ApplicationServices.Document openDoc, bool deepScan)
        {
            string folder = null;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "选择待修复字体的文件夹（含 *.dwg）";
                // A cancelled folder dialog returns without any message.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                folder = dlg.SelectedPath;
            }
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;

            // Of the options window, only the include-subfolders setting is read here.
            var opts = new BatchOptionsWindow("墨鼠CAD · 字体修复选项", false, false);
            var r = BrandDialog.ShowModal(opts);
            if (r != true) { FWrite(ed, "\n[墨鼠CAD-字体] 已取消。\n"); return; }
            bool incSub = opts.IncludeSub;

            List<string> files = System.IO.Directory.GetFiles(folder, "*.dwg",
                incSub ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly)
                .Where(f => !f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)).ToList();
            // Sorting case-insensitively gives a stable order for the report and the writes.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            if (files.Count == 0)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 文件夹内没有 *.dwg，结束。\n");
                return;
            }

            // The drawing open in the editor is excluded by comparing normalized full paths with
            // exact string equality.
            string currentPath = SafeFullPath(openDoc != null ? openDoc.Name : null);
            var pending = new List<string>();
            var pendingFixes = new List<Tuple<string, List<FontFix>>>();
            FWrite(ed, "\n[墨鼠CAD-字体] 正在只读诊断（不修改任何文件）...");
            foreach (string file in files)
            {
                if (!string.IsNullOrEmpty(currentPath) && SafeFullPath(file) == currentPath)
                {
                    FWrite(ed, string.Format("\n  跳过（正在 " + HostPlatform.DisplayName + " 中打开，请先关闭或改用「当前图纸」模式）: {0}", Path.GetFileName(file)));
                    continue;
                }
                Gssoft.Gscad.DatabaseServices.Database db = null;
                string name = Path.GetFileName(file);
                try
                {
                    // A database with no default objects and no document, used only to read the
                    // file from disk.
                    db = new Gssoft.Gscad.DatabaseServices.Database(false, true);
                    // Read-only shared open, so this pass cannot alter the file.
                    db.ReadDwgFile(file, Gssoft.Gscad.DatabaseServices.FileOpenMode.OpenForReadAndReadShare, false, null);
                    var styles = ScanTextStyles(db, deepScan);
                    List<FontUnfixable> unfixableTmp;
                    List<FontFix> fixesTmp = deepScan
                        ? BuildFontFixes(styles, out unfixableTmp)
                        : BuildStyleLevelFontFixes(styles, out unfixableTmp);
                    // Reports only files that have fixes or unfixable items; clean files produce
                    // no output.
                    if (fixesTmp.Count > 0 || unfixableTmp.Count > 0)
                        PrintFontDiagnosis(ed, new List<string> { name }, styles, fixesTmp, unfixableTmp, deepScan);
                    // Only files with at least one fix are queued. Files with only unfixable items
                    // are mentioned and left out of the batch.
                    if (fixesTmp.Count > 0)
                    {
                        pending.Add(name);
                        pendingFixes.Add(Tuple.Create(file, fixesTmp));
                    }
                    else if (unfixableTmp.Count > 0)
                    {
                        FWrite(ed, string.Format("\n  {0}：{1} 项字体问题均无安全候选，保持原样（不参与批量修复）。",
                            name, unfixableTmp.Count));
                    }
                    continue;
                }
                catch (System.Exception ex)
                {
                    FWrite(ed, string.Format("\n  {0}：❌ 无法读取（{1}）", name, ex.GetType().Name));
                    continue;
                }
                finally
                {
                    // The side database is disposed for every file, including read failures and
                    // continue paths.
                    try { if (db != null) db.Dispose(); } catch { }
                }
            }

            // 批量修复按样式预览（深度模式仍按文字条数统计）
            bool pendingStyleLevel = !deepScan;
            // Style mode counts fix entries and deep mode counts text targets. Example: two files
            // with 3 and 2 style fixes give 5.
            int totalFixes = pendingStyleLevel
                ? pendingFixes.Sum(p => p.Item2.Count)
                : pendingFixes.Sum(p => p.Item2.Sum(x => x.Targets.Count));

            // Zero means no file was queued, so nothing is written.
            if (totalFixes == 0)
            {
                FWrite(ed, string.Format(pendingStyleLevel
                    ? "\n[墨鼠CAD-字体] 扫描 {0} 个文件，可自动修复 0 个样式。"
                    : "\n[墨鼠CAD-字体] 扫描 {0} 个文件，可自动修复 0 处文字。", files.Count));
                FWrite(ed, "\n[墨鼠CAD-字体] 存在问题但无安全候选的文件均已保持原样（详见上方诊断），未修改任何文件。\n");
                return;
            }

            FWrite(ed, string.Format(pendingStyleLevel
                ? "\n[墨鼠CAD-字体] 汇总：{0} 个文件、共 {1} 个样式待修复。\n"
                : "\n[墨鼠CAD-字体] 汇总：{0} 个文件、共 {1} 处文字待修复。\n",
                pendingFixes.Count, totalFixes));
            // A dialog exception is swallowed and leaves No, which cancels the batch.
            System.Windows.MessageBoxResult confirm = System.Windows.MessageBoxResult.No;
            try
            {
                confirm = BrandMessageBox.Show(
                    string.Format(pendingStyleLevel
                        ? "汇总：{0} 个文件、共 {1} 个样式待修复（仅统计有安全候选的项）。\n\n确认修复并覆盖保存这 {0} 个文件？"
                        : "汇总：{0} 个文件、共 {1} 处文字待修复（仅统计有安全候选的项）。\n\n确认修复并覆盖保存这 {0} 个文件？",
                        pendingFixes.Count, totalFixes),
                    "墨鼠CAD · 字体批量修复确认",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            }
            catch { }
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 已取消，未修改任何文件。\n");
                return;
            }

            int saved = 0, failed = 0, repairedTotal = 0;
            // Second pass over the queued files only.
            foreach (var pend in pendingFixes)
            {
                string file = pend.Item1;
                Gssoft.Gscad.DatabaseServices.Database db = null;
                try
                {
                    // Read-only files count as failed and are skipped before any open.
                    if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                    {
                        FWrite(ed, string.Format("\n  {0}：跳过（只读文件）", Path.GetFileName(file)));
                        failed++;
                        continue;
                    }
                    db = new Gssoft.Gscad.DatabaseServices.Database(false, true);
                    // Exclusive read-write open, so no other process can share the file while it
                    // is rewritten.
                    db.ReadDwgFile(file, Gssoft.Gscad.DatabaseServices.FileOpenMode.OpenForReadAndWriteNoShare, false, null);
                    List<FontUnfixable> unfixableNull;
                    // Fixes are rebuilt from this database. The ObjectIds from the first pass
                    // belong to a disposed database, and the file may have changed since then.
                    List<FontFix> fixesNow = deepScan
                        ? BuildFontFixes(ScanTextStyles(db, true), out unfixableNull)
                        : BuildStyleLevelFontFixes(ScanTextStyles(db, false), out unfixableNull);
                    // A file with nothing left to fix counts as neither saved nor failed.
                    if (fixesNow.Count == 0)
                    {
                        FWrite(ed, string.Format("\n  {0}：重新诊断后无可修复项，未修改", Path.GetFileName(file)));
                        continue;
                    }
                    int repaired;
                    using (Gssoft.Gscad.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        repaired = ApplyFontFixes(db, fixesNow, tr);
                        tr.Commit();
                    }
                    // Overwrites the original path in the current DWG format, and only after the
                    // transaction commits. If the save throws, the file counts as failed and its
                    // repairs are not added to the total.
                    db.SaveAs(file, Gssoft.Gscad.DatabaseServices.DwgVersion.Current);
                    repairedTotal += repaired;
                    saved++;
                    // Used only by the per-text message.
                    int styleCount = fixesNow.Select(x => x.StyleId).Distinct().Count();
                    FWrite(ed, pendingStyleLevel
                        ? string.Format("\n  {0}：✅ 修复 {1} 个样式", Path.GetFileName(file), repaired)
                        : string.Format("\n  {0}：✅ 修复 {1} 处文字（涉及 {2} 个样式）",
                            Path.GetFileName(file), repaired, styleCount));
                }
                catch (System.Exception ex)
                {
                    failed++;
                    FWrite(ed, string.Format("\n  {0}：❌ 失败（{1}）", Path.GetFileName(file), ex.Message));
                }
                finally
                {
                    try { if (db != null) db.Dispose(); } catch { }
                }
            }
            // Final totals. The repaired figure means styles or text objects depending on the
            // mode.
            FWrite(ed, pendingStyleLevel
                ? string.Format("\n[墨鼠CAD-字体] 完成：成功 {0} 个文件 / 共修复 {1} 个样式，失败 {2} 个。\n", saved, repairedTotal, failed)
                : string.Format("\n[墨鼠CAD-字体] 完成：成功 {0} 个文件 / 共修复 {1} 处文字，失败 {2} 个。\n", saved, repairedTotal, failed));
        }

        /// <summary>
        /// The overload without a flag always performs the full scan, including text entries.
        /// </summary>
        private static Dictionary<Gssoft.Gscad.DatabaseServices.ObjectId, TextStyleStat> ScanTextStyles(Gssoft.Gscad.DatabaseServices.Database db)
        {
            return ScanTextStyles(db, true);
        }

        /// <summary>扫描字样式；includeTextEntries=false 时只检查样式/样式文件本身（快速模式）。</summary>
        private static Dictionary<Gssoft.Gscad.DatabaseServices.ObjectId, TextStyleStat> ScanTextStyles(Gssoft.Gscad.DatabaseServices.Database db, bool includeTextEntries)
        {
            // Returns one TextStyleStat per readable, non-erased style, keyed by style ObjectId.
            // In full mode each style also gets one entry for every text object that references
            // it. The transaction only reads and is committed at the end.
            var result = new Dictionary<ObjectId, TextStyleStat>();
            using (Gssoft.Gscad.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                Gssoft.Gscad.DatabaseServices.TextStyleTable table = tr.GetObject(db.TextStyleTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.TextStyleTable;
                // Without a style table the result is empty, so every caller sees no fixes.
                if (table == null) return result;
                foreach (ObjectId sid in table)
                {
                    Gssoft.Gscad.DatabaseServices.TextStyleTableRecord rec = null;
                    // Styles that fail to open are skipped rather than aborting the scan.
                    try { rec = tr.GetObject(sid, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.TextStyleTableRecord; }
                    catch { continue; }
                    if (rec == null || rec.IsErased) continue;

                    // Null names become empty and are trimmed, so checks below only test for
                    // emptiness.
                    string main = (rec.FileName ?? string.Empty).Trim();
                    string face = string.Empty;
                    // Reading Font can throw; the typeface then stays empty.
                    try { face = (rec.Font.TypeFace ?? string.Empty).Trim(); } catch { }
                    string big = (rec.BigFontFileName ?? string.Empty).Trim();

                    TextStyleStat st = new TextStyleStat();
                    st.StyleId = sid;
                    st.Name = rec.Name;
                    st.FontFamily = face;
                    // The typeface stands in for the main font when the file name is empty.
                    // Example: FileName "" and TypeFace "X" give MainFont "X", and MainIsTtf is
                    // true.
                    st.MainFont = !string.IsNullOrEmpty(main) ? main : face;
                    st.BigFont = big;
                    st.MainIsTtf = IsTtfName(st.MainFont) || (!string.IsNullOrEmpty(face) && string.IsNullOrEmpty(main));
                    // Dependent, shape-file and vertical styles are marked external. Styles used
                    // inside xref blocks are marked later.
                    st.IsExternal = rec.IsDependent || rec.IsShapeFile || rec.IsVertical;
                    // A throwing Font read leaves SpecialFace false.
                    try { st.SpecialFace = rec.Font.Bold || rec.Font.Italic; } catch { }
                    // A font counts as missing only when a name is present and FontAvailable
                    // rejects it. An empty big font is never missing.
                    st.MainMissing = !string.IsNullOrEmpty(st.MainFont) && !FontAvailable(st.MainFont);
                    st.BigMissing = !string.IsNullOrEmpty(big) && !FontAvailable(big);
                    result[sid] = st;
                }

                // Quick mode stops here, so no text entries are added to any style.
                if (!includeTextEntries)
                {
                    tr.Commit();
                    return result;
                }
                // Every block table record is walked, layouts included, so text in model space,
                // paper space and block definitions is all found.
                Gssoft.Gscad.DatabaseServices.BlockTable bt = tr.GetObject(db.BlockTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTable;
                if (bt != null)
                {
                    foreach (ObjectId bid in bt)
                    {
                        Gssoft.Gscad.DatabaseServices.BlockTableRecord btr = null;
                        try { btr = tr.GetObject(bid, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTableRecord; }
                        catch { continue; }
                        if (btr == null || btr.IsErased) continue;
                        // 生成式图案/关联标注的匿名块是平台合成显示结构；其宿主实体可单独检查修复。
                        if (IsGeneratedGraphicsBlock(btr)) continue;
                        foreach (ObjectId tid in EnumerateFontTextIds(btr, tr))
                        {
                            Gssoft.Gscad.DatabaseServices.DBObject obj = null;
                            try { obj = tr.GetObject(tid, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead); }
                            catch { continue; }
                            ObjectId styleId;
                            string contents;
                            bool unsafeFormatting;
                            // Objects that are not font-bearing text are skipped.
                            if (!ReadFontText(obj, out styleId, out contents, out unsafeFormatting)) continue;
                            TextStyleStat style;
                            // Text whose style is not in the result, for example an erased or
                            // unreadable style, is ignored.
                            if (!result.TryGetValue(styleId, out style)) continue;
                            // Text coming from an external reference marks its style external.
                            if (btr.IsFromExternalReference) style.IsExternal = true;
                            // Character codes are deduplicated per entry. LostCharacters marks
                            // text that already holds "??" or the U+FFFD replacement character.
                            style.Entries.Add(new FontTextEntry { Id = tid, Codes = FontCoverageCatalog.Codes(contents).Distinct().ToArray(), UnsafeFormatting = unsafeFormatting, LostCharacters = contents.Contains("??") || contents.Contains("�") });
                        }
                    }
                }
                // Commits the read-only transaction before returning the result.
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// True only for anonymous blocks whose names start with *D or *T, in any case. Example:
        /// "*D12" returns true and "*U3" returns false. A non-anonymous name is false even with
        /// those prefixes.
        /// </summary>
        private static bool IsGeneratedGraphicsBlock(Gssoft.Gscad.DatabaseServices.BlockTableRecord btr)
        {
            if (!btr.IsAnonymous) return false;
            string name = btr.Name ?? string.Empty;
            return name.StartsWith("*D", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("*T", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 文字是否含行内字体切换（\f）或堆叠（\S）格式。
        /// </summary>
        private static bool HasInlineFormatting(string contents)
        {
            // Null or empty contents have no formatting.
            if (string.IsNullOrEmpty(contents)) return false;
            // The font switch matches in any case, so \F counts as well.
            if (contents.IndexOf("\\f", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Stacking matches only an upper-case \S. Example: "{\fX;AB}" returns true, while
            // "1\s2" returns false.
            if (contents.IndexOf("\\S", StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
