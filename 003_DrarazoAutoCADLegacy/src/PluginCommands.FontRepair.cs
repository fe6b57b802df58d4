/*
 * Diagnoses and repairs text styles whose font files cannot be found, either in the active drawing
 * or across a folder of DWG files. Each path first builds a read-only report. ScanTextStyles
 * collects per-style font state and, for deep scans, each text entity's character codes.
 * BuildStyleLevelFontFixes or BuildFontFixes turn that into fixes plus unfixable items, and
 * PrintFontDiagnosis writes the report. Only after the user confirms a message box does
 * ApplyFontFixes run inside one transaction. Folder mode opens each file as a side database,
 * diagnoses it again just before writing, and saves over the original file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core;
using Drarazo.ModernJson;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// 墨鼠CAD 字体诊断与修复（先诊断出报告、再询问、确认后才修改）。
        /// 两档：样式级（报告最大缺字体样式+推荐替代字体，直接改写样式，立即生效）；
        /// 深度扫描（逐条文字匹配候选字体，只改最终采用的文字）。
        /// </summary>
        [CommandMethod("MSFONT")]
        public void RepairFonts()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document or editor the command returns at once, without any message.
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;
            FWrite(ed, "\n[墨鼠CAD-字体] 字体诊断与修复（先诊断出报告，确认后才修改图纸）");
            // AskChoice offers S and D with S as the default, and deep scan is chosen only when
            // the answer equals "D" ignoring case; any other answer falls back to style-level
            // repair.
            string ans = AskChoice(ed, "\n[墨鼠CAD-字体] 修复方式 [样式(S)/深度(D)] <样式>", "S", "D", "S");
            var deep = string.Equals(ans, "D", StringComparison.OrdinalIgnoreCase);
            if (deep)
                FWrite(ed, "\n[墨鼠CAD-字体] 已选深度扫描：会逐条检查文字字形，大图可能较慢。");
            else
                FWrite(ed, "\n[墨鼠CAD-字体] 已选样式修复：只改缺字体的文本样式，引用该样式的文字立即生效。");
            // The command itself never asks for a scope and always works on the current drawing.
            RepairFontsInCurrentDrawing(ed, doc, deep);
        }

        /// <summary>
        /// Asks whether to process a folder or only the current drawing; both routes run the
        /// style-level mode (deepScan false).
        /// </summary>
        private void ChooseFontRepairScope(Editor ed, Document doc)
        {
            System.Windows.MessageBoxResult scopeRes = System.Windows.MessageBoxResult.No;
            try
            {
                scopeRes = BrandMessageBox.Show(
                    "处理范围：\n\n[是] 整个文件夹（含子目录复选）\n[否] 仅当前图纸\n[取消] 退出",
                    "墨鼠CAD · 字体修复范围",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);
            }
            catch
            {
                // If the message box cannot be shown, the method returns silently and nothing is
                // touched.
                return;
            }
            if (scopeRes == System.Windows.MessageBoxResult.Cancel)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 已取消。\n");
                return;
            }

            if (scopeRes == System.Windows.MessageBoxResult.Yes)
            {
                RepairFontsInFolder(ed, doc, deepScan: false);
                return;
            }

            // Any result other than Yes or Cancel, normally No, falls through to the current
            // drawing.
            RepairFontsInCurrentDrawing(ed, doc, deepScan: false);
        }

        private void RepairFontsInCurrentDrawing(Editor ed, Document doc, bool deepScan)
        {
            // In style-level mode text entities are not enumerated, so the stats carry only each
            // style's font state and their Entries stay empty.
            var styleStats = ScanTextStyles(doc.Database, deepScan);
            List<FontUnfixable> unfixable;
            // Both builders return the applicable fixes and fill unfixable through the out
            // parameter; deep mode decides per text, style mode per style.
            var fixes = deepScan ? BuildFontFixes(styleStats, out unfixable) : BuildStyleLevelFontFixes(styleStats, out unfixable);
            PrintFontDiagnosis(ed, new List<string> { ShortName(doc.Name) }, styleStats, fixes, unfixable, deepScan);
            // No fixes and no unfixable items means there is nothing to report, so an information
            // box is shown and the drawing stays untouched.
            if (fixes.Count == 0 && unfixable.Count == 0)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 未发现需要修复的字体问题。\n");
                BrandMessageBox.Show(
                    deepScan
                        ? "未发现可自动处理的字体问题。图纸未修改。\n线条字、代理对象及自定义编码不属于本轮字体检测范围。"
                        : "未发现缺字体的文本样式。图纸未修改。\n若个别文字仍乱码，可再运行 MSFONT 并选「深度」扫描缺字形。",
                    "墨鼠 CAD · 字体检查结果",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
                return;
            }
            // Sums AffectedTexts over all unfixable items; for example two items affecting 3 and 5
            // texts give 8. Style-mode messages present this number as a count of styles,
            // deep-mode messages as a count of texts.
            int unfixableCount = unfixable.Sum(u => u.AffectedTexts);
            // Counts distinct style ids, because deep mode can produce several fixes for the same
            // style.
            int styleCount = fixes.Select(f => f.StyleId).Distinct().Count();
            // True only outside deep mode when every fix rewrites its style in place, and
            // trivially true when there are no fixes; it selects the style wording and the style
            // result branch below.
            bool styleLevel = !deepScan && (fixes.Count == 0 || fixes.All(f => f.StyleInPlace));
            string installHint = BuildCustomerFontInstallHint(unfixable);
            if (fixes.Count == 0)
            {
                // Because fixes is empty here, styleLevel equals !deepScan, so this branch is
                // taken exactly in style mode.
                if (styleLevel || !deepScan)
                {
                    FWrite(ed, string.Format("\n[墨鼠CAD-字体] 发现 {0} 个样式需人工核对，均无安全可用候选，已保持原样（未修改图纸）。\n", unfixableCount));
                    if (!string.IsNullOrEmpty(installHint)) FWrite(ed, "\n[墨鼠CAD-字体] " + installHint + "\n");
                    BrandMessageBox.Show(string.Format("{0} 个样式需要人工核对，已保持原样。图纸未修改。\n\n{1}", unfixableCount, string.IsNullOrEmpty(installHint) ? "原因见命令行报告。" : installHint),
                        "墨鼠 CAD · 字体检查结果",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.None);
                    return;
                }
                // Deep mode: the same report, with the count phrased as texts rather than styles.
                FWrite(ed, string.Format("\n[墨鼠CAD-字体] 发现 {0} 处文字需人工核对，均无安全可用候选，已保持原样（未修改图纸）。\n", unfixableCount));
                if (!string.IsNullOrEmpty(installHint)) FWrite(ed, "\n[墨鼠CAD-字体] " + installHint + "\n");
                BrandMessageBox.Show(string.Format("{0} 处文字需要人工核对，已保持原样。图纸未修改。\n\n{1}", unfixableCount, string.IsNullOrEmpty(installHint) ? "原因见命令行报告。" : installHint),
                    "墨鼠 CAD · 字体检查结果",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
                return;
            }
            string confirmMsg = styleLevel
                ? string.Format(
                    "诊断报告已列出拟修复的文本样式。\n\n将按样式直接改写 {0} 个缺字体样式（引用这些样式的文字会随样式立即生效）。{1} 个样式无可靠候选或需人工核对，保持原样。{2}\n\n本操作不会自动保存；确认后可按 U 整体撤销。选择“否”或关闭此窗口将保持图纸不变。\n\n确认应用以上字体修复吗？",
                    styleCount,
                    unfixableCount,
                    string.IsNullOrEmpty(installHint) ? "" : "\n\n" + installHint)
                : string.Format(
                    "诊断报告已列出拟修复的字体样式、原因和文字数量。\n\n将修改当前图纸中的 {0} 处文字，涉及 {1} 个文本样式。{2} 处无可靠候选或需人工核对的文字会保持原样。{3}\n\n本操作不会自动保存；确认后可按 U 整体撤销。选择“否”或关闭此窗口将保持图纸不变。\n\n确认应用以上字体修复吗？",
                    fixes.Sum(f => f.Targets.Count), styleCount, unfixableCount,
                    string.IsNullOrEmpty(installHint) ? "" : "\n\n" + installHint);
            // Starts as No so that only an explicit Yes leads to changes; a failure to show the
            // box returns in the catch.
            System.Windows.MessageBoxResult confirmRes = System.Windows.MessageBoxResult.No;
            try
            {
                confirmRes = BrandMessageBox.Show(confirmMsg,
                    "墨鼠 CAD · 确认字体修复",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch (System.Exception ex)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 确认窗口未能显示，已取消修复，图纸未修改：" + ex.Message + "\n");
                return;
            }
            if (confirmRes != System.Windows.MessageBoxResult.Yes)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 用户未确认，图纸未修改。\n");
                return;
            }
            int repaired;
            try
            {
                // The document lock and a single transaction make every change one undo step,
                // which the messages tell the user to reverse with U. Commit is reached only if
                // ApplyFontFixes returns normally; an exception disposes the transaction
                // uncommitted and its changes are aborted.
                using (doc.LockDocument())
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    repaired = ApplyFontFixes(doc.Database, fixes, tr);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                FWrite(ed, "\n[墨鼠CAD-字体] 修复过程遇到错误，图纸未自动保存。请核对当前图纸；如需恢复，请在保存前按 U 撤销本次操作：" + ex.Message + "\n");
                BrandMessageBox.Show("字体修复过程遇到错误，图纸未自动保存。请核对图纸状态；如需恢复，请在保存前按 U 撤销本次操作。\n原因见命令行报告。",
                    "墨鼠 CAD · 字体修复结果",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
                return;
            }
            // Regen redraws texts with their new fonts; a failure here is ignored because the
            // fixes are already committed.
            try { doc.Editor.Regen(); } catch { }
            if (styleLevel)
            {
                // In this branch the number returned by ApplyFontFixes is reported as a count of
                // styles.
                string línea = string.Format("\n[墨鼠CAD-字体] ✅ 已修复 {0} 个文本样式", repaired);
                if (unfixableCount > 0) línea += string.Format("；{0} 个样式无安全可用候选或需人工核对，已保持原样", unfixableCount);
                línea += "。已执行 REGEN。\n";
                FWrite(ed, línea);
                FWrite(ed, "  提示：本操作单事务完成，按 U 可整体撤销。\n");
                if (!string.IsNullOrEmpty(installHint)) FWrite(ed, "  " + installHint + "\n");
                BrandMessageBox.Show(
                    string.Format("已修复 {0} 个文本样式。\n未修复 {1} 个样式（无可靠候选或需人工核对）。\n图纸未自动保存，按 U 可撤销。{2}",
                        repaired, unfixableCount, string.IsNullOrEmpty(installHint) ? "" : "\n\n" + installHint),
                    "墨鼠 CAD · 字体修复结果",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
                return;
            }
            {
                // Deep scan, or style mode with fixes that are not in place: the returned number
                // is reported as texts together with the distinct style count.
                string línea = string.Format("\n[墨鼠CAD-字体] ✅ 已修复 {0} 处文字（涉及 {1} 个文本样式）", repaired, styleCount);
                if (unfixableCount > 0) línea += string.Format("；{0} 处无安全可用候选或需人工核对，已保持原样", unfixableCount);
                línea += "。已执行 REGEN。\n";
                FWrite(ed, línea);
                FWrite(ed, "  提示：本操作单事务完成，按 U 可整体撤销。\n");
                if (!string.IsNullOrEmpty(installHint)) FWrite(ed, "  " + installHint + "\n");
                BrandMessageBox.Show(
                    string.Format("已修复 {0} 处文字。\n未修复 {1} 处（无可靠候选或需人工核对）。\n图纸未自动保存，按 U 可撤销。{2}",
                        repaired, unfixableCount, string.IsNullOrEmpty(installHint) ? "" : "\n\n" + installHint),
                    "墨鼠 CAD · 字体修复结果",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Returns null when no unfixable item's original font (From) is flagged by
        /// FontRepairGuards, and callers test for that with IsNullOrEmpty. Otherwise it lists up to
        /// six distinct style names, compared ignoring case, then appends the recommended install
        /// message.
        /// </summary>
        private static string BuildCustomerFontInstallHint(List<FontUnfixable> unfixable)
        {
            if (unfixable == null || unfixable.Count == 0) return null;
            var needHint = unfixable.Where(u => FontRepairGuards.NeedsCustomerFontInstallHint(u.From)).ToList();
            if (needHint.Count == 0) return null;
            var names = needHint
                .Select(u => u.StyleName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToList();
            // The trailing marker is added when the whole unfixable list is longer than the names
            // shown; for example, 8 unfixable items with 3 flagged under 2 distinct names give two
            // names, and since 8 > 2 the marker is appended.
            string nameLine = names.Count == 0 ? string.Empty
                : "涉及样式：" + string.Join("、", names) + (unfixable.Count > names.Count ? " 等" : "") + "。\n";
            return nameLine + FontRepairGuards.RecommendedCustomerInstallMessage();
        }

        /// <summary>
        /// 按文件夹批量字体修复：先整批只读诊断（出报告），若有问题文件再一次确认后才整体修改。
        /// </summary>
        private void RepairFontsInFolder(Editor ed, Document openDoc, bool deepScan)
        {
            string folder = null;
            // Cancelling the folder dialog ends the command without any message.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "选择待修复字体的文件夹（含 *.dwg）";
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                folder = dlg.SelectedPath;
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            // Format and suffix fields are hidden; only IncludeSub is read from the options
            // window.
            var opt = new BatchOptionsWindow("墨鼠CAD · 字体修复选项", showFormat: false, showSuffix: false);
            var ok = BrandDialog.ShowModal(opt);
            if (ok != true) { FWrite(ed, "\n[墨鼠CAD-字体] 已取消。\n"); return; }
            bool includeSub = opt.IncludeSub;

            var files = Directory.GetFiles(folder, "*.dwg", includeSub ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                 .Where(f => !f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                                 .ToList();
            // Sorting ignoring case keeps the processing order and the report order stable across
            // runs.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            if (files.Count == 0) { FWrite(ed, "\n[墨鼠CAD-字体] 文件夹内没有 *.dwg，结束。\n"); return; }

            // The drawing open in the host is compared by full path and skipped, since editing it
            // belongs to the current-drawing mode.
            string openPath = SafeFullPath(openDoc != null ? openDoc.Name : null);
            var affectedNames = new List<string>();
            var affected = new List<Tuple<string, List<FontFix>>>();
            FWrite(ed, "\n[墨鼠CAD-字体] 正在只读诊断（不修改任何文件）...");
            foreach (string path in files)
            {
                if (!string.IsNullOrEmpty(openPath) && SafeFullPath(path) == openPath)
                { FWrite(ed, "\n  跳过（正在 " + HostPlatform.DisplayName + " 中打开，请先关闭或改用「当前图纸」模式）: " + Path.GetFileName(path)); continue; }
                Database ro = null; string entryName = Path.GetFileName(path);
                try
                {
                    // A side database with no default objects and no document, opened
                    // read-and-share just for scanning.
                    ro = new Database(false, true);
                    ro.ReadDwgFile(path, FileOpenMode.OpenForReadAndReadShare, false, null);
                    var scanned = ScanTextStyles(ro, deepScan);
                    List<FontUnfixable> tmpUnfix;
                    var fixes = deepScan ? BuildFontFixes(scanned, out tmpUnfix)
                                         : BuildStyleLevelFontFixes(scanned, out tmpUnfix);
                    // Diagnosis is printed only for files that have a problem, so clean files add
                    // nothing to the report.
                    if (fixes.Count > 0 || tmpUnfix.Count > 0)
                        PrintFontDiagnosis(ed, new List<string> { entryName }, scanned, fixes, tmpUnfix, deepScan);
                    // Only files with at least one applicable fix are queued; files with nothing
                    // but unfixable items are reported and left out of the batch.
                    if (fixes.Count > 0)
                    {
                        affectedNames.Add(entryName);
                        affected.Add(Tuple.Create(path, fixes));
                    }
                    else if (tmpUnfix.Count > 0)
                    {
                        FWrite(ed, String.Format("\n  {0}：{1} 项字体问题均无安全候选，保持原样（不参与批量修复）。", entryName, tmpUnfix.Count));
                    }
                }
                catch (System.Exception ex)
                {
                    // A file that cannot be read reports only the exception type name, and the
                    // loop moves on to the next file.
                    FWrite(ed, String.Format("\n  {0}：❌ 无法读取（{1}）", entryName, ex.GetType().Name));
                }
                finally { try { if (ro != null) ro.Dispose(); } catch { } }
            }
            bool styleBatch = !deepScan;
            // Style mode counts fixes and deep mode counts their targets; for example, two files
            // with 3 and 1 style fixes give 4.
            int totalItems = styleBatch
                ? affected.Sum(p => p.Item2.Count)
                : affected.Sum(p => p.Item2.Sum(x => x.Targets.Count));
            if (totalItems == 0)
            {
                FWrite(ed, string.Format(styleBatch
                    ? "\n[墨鼠CAD-字体] 扫描 {0} 个文件，可自动修复 0 个样式。"
                    : "\n[墨鼠CAD-字体] 扫描 {0} 个文件，可自动修复 0 处文字。", files.Count));
                FWrite(ed, "\n[墨鼠CAD-字体] 存在问题但无安全候选的文件均已保持原样（详见上方诊断），未修改任何文件。\n");
                return;
            }
            FWrite(ed, string.Format(styleBatch
                ? "\n[墨鼠CAD-字体] 汇总：{0} 个文件、共 {1} 个样式待修复。\n"
                : "\n[墨鼠CAD-字体] 汇总：{0} 个文件、共 {1} 处文字待修复。\n", affected.Count, totalItems));

            // Defaults to No, and the empty catch keeps it so; if the confirmation box fails, the
            // batch is cancelled.
            System.Windows.MessageBoxResult confirm = System.Windows.MessageBoxResult.No;
            try
            {
                confirm = BrandMessageBox.Show(
                    string.Format(styleBatch
                    ? "汇总：{0} 个文件、共 {1} 个样式待修复（仅统计有安全候选的项）。\n\n确认修复并覆盖保存这 {0} 个文件？"
                    : "汇总：{0} 个文件、共 {1} 处文字待修复（仅统计有安全候选的项）。\n\n确认修复并覆盖保存这 {0} 个文件？", affected.Count, totalItems),
                    "墨鼠CAD · 字体批量修复确认",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
            }
            catch { }
            if (confirm != System.Windows.MessageBoxResult.Yes)
            { FWrite(ed, "\n[墨鼠CAD-字体] 已取消，未修改任何文件。\n"); return; }
            int modified = 0, failed = 0, repaired = 0;
            foreach (var item in affected)
            {
                string path = item.Item1;
                Database db = null;
                try
                {
                    // Read-only files are counted as failures and skipped before any opening is
                    // attempted.
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                    { FWrite(ed, String.Format("\n  {0}：跳过（只读文件）", Path.GetFileName(path))); failed++; continue; }
                    db = new Database(false, true);
                    // Opened for write with no sharing, so the file is held exclusively until the
                    // database is disposed.
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
                    // 写入前重新诊断：文件可能在批量确认期间被修改，必须基于当前内容重新判定
                    List<FontUnfixable> tmpUnfix;
                    // The fixes queued during diagnosis only fed the confirmation totals; the
                    // writes use this fresh result instead.
                    var freshFixes = deepScan
                        ? BuildFontFixes(ScanTextStyles(db, true), out tmpUnfix)
                        : BuildStyleLevelFontFixes(ScanTextStyles(db, false), out tmpUnfix);
                    if (freshFixes.Count == 0)
                    { FWrite(ed, String.Format("\n  {0}：重新诊断后无可修复项，未修改", Path.GetFileName(path))); continue; }
                    int dr;
                    // One transaction per file, committed before saving so the fixes are part of
                    // the saved database.
                    using (var tr = db.TransactionManager.StartTransaction()) { dr = ApplyFontFixes(db, freshFixes, tr); tr.Commit(); }
                    // Saves back to the same path in the current DWG format; any exception up to
                    // here counts the file as failed, while files already saved stay saved.
                    db.SaveAs(path, DwgVersion.Current);
                    repaired += dr; modified++;
                    // Distinct styles for this file's report line, used only in the deep-mode
                    // wording.
                    int styles = freshFixes.Select(x => x.StyleId).Distinct().Count();
                    FWrite(ed, string.Format(styleBatch
                        ? "\n  {0}：✅ 修复 {1} 个样式"
                        : "\n  {0}：✅ 修复 {1} 处文字（涉及 {2} 个样式）", Path.GetFileName(path), dr, styles));
                }
                catch (System.Exception ex)
                { failed++; FWrite(ed, String.Format("\n  {0}：❌ 失败（{1}）", Path.GetFileName(path), ex.Message)); }
                finally { try { if (db != null) db.Dispose(); } catch { } }
            }
            // modified counts saved files, repaired sums what ApplyFontFixes returned, and failed
            // counts read-only skips and exceptions.
            FWrite(ed, string.Format(styleBatch
                ? "\n[墨鼠CAD-字体] 完成：成功 {0} 个文件 / 共修复 {1} 个样式，失败 {2} 个。\n"
                : "\n[墨鼠CAD-字体] 完成：成功 {0} 个文件 / 共修复 {1} 处文字，失败 {2} 个。\n", modified, repaired, failed));
        }

        // ----------------------------- 主逻辑 -----------------------------

        /// <summary>
        /// 只读扫描文本样式、缺字形、以及哪些文字对象用了它们。
        /// 不锁定文档，仅以 ForRead 打开对象。
        /// </summary>
        private static Dictionary<ObjectId, TextStyleStat> ScanTextStyles(Database db)
        {
            // The one-argument overload always includes the per-text entries, which deep diagnosis
            // needs.
            return ScanTextStyles(db, true);
        }

        /// <summary>
        /// Uses one read-only transaction and returns stats keyed by style ObjectId; if the text
        /// style table cannot be read, an empty dictionary is returned.
        /// </summary>
        private static Dictionary<ObjectId, TextStyleStat> ScanTextStyles(Database db, bool includeTextEntries)
        {
            var stats = new Dictionary<ObjectId, TextStyleStat>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tt = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                if (tt == null) return stats;

                foreach (ObjectId id in tt)
                {
                    TextStyleTableRecord rec = null;
                    try { rec = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord; }
                    catch { continue; }
                    if (rec == null || rec.IsErased) continue;
                    // When FileName is empty, MainFont falls back to the TrueType face name; for
                    // example an empty FileName with face "Arial" gives MainFont "Arial" and sets
                    // MainIsTtf.
                    string main = (rec.FileName ?? string.Empty).Trim();
                    string face = string.Empty;
                    try { face = (rec.Font.TypeFace ?? string.Empty).Trim(); } catch { }
                    string big = (rec.BigFontFileName ?? string.Empty).Trim();
                    var st = new TextStyleStat
                    {
                        StyleId = id,
                        Name = rec.Name,
                        FontFamily = face,
                        MainFont = !string.IsNullOrEmpty(main) ? main : face,
                        BigFont = big
                    };
                    st.MainIsTtf = IsTtfName(st.MainFont) || (!string.IsNullOrEmpty(face) && string.IsNullOrEmpty(main));
                    // Dependent (xref), shape-file and vertical styles are all marked external.
                    st.IsExternal = rec.IsDependent || rec.IsShapeFile || rec.IsVertical;
                    // If the Font descriptor cannot be read, SpecialFace stays false.
                    try { st.SpecialFace = rec.Font.Bold || rec.Font.Italic; } catch { }
                    // A font counts as missing only when a name is set and FontAvailable rejects
                    // it, so an empty big-font name is never missing.
                    st.MainMissing = !string.IsNullOrEmpty(st.MainFont) && !FontAvailable(st.MainFont);
                    st.BigMissing = !string.IsNullOrEmpty(big) && !FontAvailable(big);
                    stats[id] = st;
                }

                // Style mode stops here: the block traversal is skipped and Entries stay empty.
                if (!includeTextEntries)
                {
                    tr.Commit();
                    return stats;
                }

                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt != null)
                {
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = null;
                        try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; }
                        catch { continue; }
                        // Anonymous dimension and table graphics blocks are skipped so their
                        // generated text is not counted twice.
                        if (btr == null || btr.IsErased || IsGeneratedGraphicsBlock(btr)) continue;
                        // Any text found inside an external-reference block marks its style as
                        // external.
                        bool fromXref = btr.IsFromExternalReference;

                        foreach (ObjectId entId in EnumerateFontTextIds(btr, tr))
                        {
                            DBObject obj = null;
                            try { obj = tr.GetObject(entId, OpenMode.ForRead); }
                            catch { continue; }
                            // ReadFontText yields the style id, the contents and an
                            // unsafe-formatting flag; texts whose style is not in the stats are
                            // ignored.
                            if (ReadFontText(obj, out var sid, out var contents, out var hasUnsafeFormatting))
                            {
                                TextStyleStat st;
                                if (stats.TryGetValue(sid, out st))
                                {
                                    if (fromXref) st.IsExternal = true;
                                    // Codes are stored without duplicates. LostCharacters is set
                                    // when the contents contain "??" or the Unicode replacement
                                    // character U+FFFD.
                                    st.Entries.Add(new FontTextEntry
                                    {
                                        Id = entId,
                                        Codes = FontCoverageCatalog.Codes(contents).Distinct().ToArray(),
                                        UnsafeFormatting = hasUnsafeFormatting,
                                        LostCharacters = contents.Contains("??") || contents.Contains("\uFFFD")
                                    });
                                }
                            }
                        }
                    }
                }

                tr.Commit();
            }
            return stats;
        }

        private static bool IsGeneratedGraphicsBlock(BlockTableRecord btr)
        {
            // Only anonymous blocks count as generated; *D and *T are the prefixes AutoCAD uses
            // for dimension and table blocks.
            if (!btr.IsAnonymous) return false;
            string name = btr.Name ?? string.Empty;
            return name.StartsWith("*D", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("*T", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasInlineFormatting(string contents)
        {
            // True when MText contains a \f font switch (either case) or a \S stack code
            // (uppercase only).
            return !string.IsNullOrEmpty(contents)
                && (contents.IndexOf("\\f", StringComparison.OrdinalIgnoreCase) >= 0 || contents.IndexOf("\\S", StringComparison.Ordinal) >= 0);
        }
    }
}
