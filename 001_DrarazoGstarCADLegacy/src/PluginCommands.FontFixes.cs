/*
 * Finds text in a drawing whose font cannot display its characters and plans and applies a switch
 * to a TrueType face that can. BuildFontFixes works style by style. StyleCoverage gives it a
 * per-code-point predicate, from SHX glyph sets read through a shared cache or from a
 * FontCoverageCatalog. Entries with uncovered codes then get one replacement face for the whole
 * style or one face per text. BuildStyleLevelFontFixes instead plans in-place rebinds for styles
 * whose font is missing or whose path is stale. Both produce FontFix and FontUnfixable lists,
 * which PrintFontDiagnosis reports and ApplyFontFixes carries out inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Geometry;
namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Win32 call returning the process ANSI code page; HostAnsiCodePage uses it only when
        /// SYSCODEPAGE yields no usable number.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetACP();

        /// <summary>
        /// Reads the style id, the plain displayed text and whether inline formatting makes the
        /// text risky to rebind. Handles single-line text and attributes, MText, dimensions and
        /// multileaders with MText content. The out values are reset first, so they are defined
        /// even when false is returned for other types or a null style.
        /// </summary>
        private static bool ReadFontText(DBObject o, out ObjectId styleId,
            out string text, out bool unsafeFormatting)
        {
            styleId = ObjectId.Null;
            text = null;
            unsafeFormatting = false;
            if (o == null) return false;
            // Attribute references and definitions derive from DBText and land here; multiline
            // attributes carry MText formatting, so they are flagged as unsafe.
            if (o is DBText t)
            {
                styleId = t.TextStyleId;
                text = t.TextString;
                var reference = o as AttributeReference;
                var definition = o as AttributeDefinition;
                unsafeFormatting = (reference != null && reference.IsMTextAttribute) ||
                    (definition != null && definition.IsMTextAttributeDefinition);
                return !styleId.IsNull && text != null;
            }
            // Text is the stripped string used for coverage, while Contents is the raw formatted
            // string checked for inline codes.
            if (o is MText m) { styleId = m.TextStyleId; text = m.Text; unsafeFormatting = HasInlineFormatting(m.Contents); return !styleId.IsNull && text != null; }
            if (o is Dimension d)
            {
                styleId = d.TextStyleId; var raw = d.DimensionText ?? string.Empty;
                unsafeFormatting = HasInlineFormatting(raw);
                // Paragraph and line-break codes become spaces so they are not mistaken for
                // characters needing glyphs.
                text = raw.Replace("\\P", " ").Replace("\\X", " ");
                // An empty override or "<>" shows the measured value, so digits and separators are
                // added to the sample. Example: "<> mm" becomes "  mm 0123456789.,-". Unlike the
                // other branches, a non-null style is enough to return true here.
                if (text.Length == 0 || text.Contains("<>")) text = text.Replace("<>", " ") + " 0123456789.,-";
                return !styleId.IsNull;
            }
            if (o is MLeader ml && ml.ContentType == ContentType.MTextContent)
            {
                // Reading MText from the leader may throw; that case is treated as no content and
                // the object is skipped.
                MText content = null; try { content = ml.MText; } catch { }
                if (content == null) return false; styleId = ml.TextStyleId; text = content.Text; unsafeFormatting = HasInlineFormatting(content.Contents);
                return !styleId.IsNull && text != null;
            }
            return false;
        }
        /// <summary>
        /// Uses the font pack directory resolved next to the plugin assembly plus the host version
        /// string. If either is blank, the parameterless catalog is returned instead.
        /// </summary>
        private static FontCoverageCatalog CreateRepairCatalog()
        {
            string pluginDir = null;
            // If the assembly location cannot be read, pluginDir stays null and
            // ResolveFontPackDirectory receives null.
            try { pluginDir = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location); }
            catch { }
            string pack = FontRepairGuards.ResolveFontPackDirectory(pluginDir);
            string hostVer = ResolveFontPackHostVersion();
            if (string.IsNullOrWhiteSpace(pack) || string.IsNullOrWhiteSpace(hostVer)) return new FontCoverageCatalog();
            return new FontCoverageCatalog(pack, hostVer, new SystemFontRegistrationSource());
        }
        private static string ResolveFontPackHostVersion()
        {
            try
            {
                var version = Gssoft.Gscad.ApplicationServices.Core.Application.Version;
                if (version == null) return null;
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}",
                    version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            }
            catch { return null; }
        }
        /// <summary>
        /// Keeps only the digits of SYSCODEPAGE, so a value such as "ANSI_936" parses to 936. An
        /// absent, digitless or zero value falls back to GetACP, and a failure there gives 0.
        /// </summary>
        private static int HostAnsiCodePage()
        {
            try
            {
                var raw = Gssoft.Gscad.ApplicationServices.Core.Application.GetSystemVariable("SYSCODEPAGE") as string;
                if (!string.IsNullOrEmpty(raw))
                {
                    int page;
                    if (int.TryParse(new string(raw.Where(char.IsDigit).ToArray()), out page) && page > 0) return page;
                }
            }
            catch { }
            try { return (int)GetACP(); }
            catch { return 0; }
        }
        /// <summary>
        /// True only for the three major.minor pairs tested below. For these hosts, StyleCoverage
        /// also counts the ranges of IsCjkFallbackSafe as displayable under a TrueType style.
        /// </summary>
        private static bool HostFallsBackForNonLatinTrueType()
        {
            try
            {
                var version = Gssoft.Gscad.ApplicationServices.Core.Application.Version;
                return version != null && ((version.Major == 24 && version.Minor == 3) ||
                    (version.Major == 23 && version.Minor == 1) ||
                    (version.Major == 25 && version.Minor == 1));
            }
            catch { return false; }
        }
        /// <summary>
        /// Inclusive ranges covering kana, CJK ideographs and extension A, Hangul syllables,
        /// compatibility ideographs and fullwidth forms. Example: 0x4E2D lies in 0x4E00–0x9FFF and
        /// returns true; 0x0627 returns false.
        /// </summary>
        private static bool IsCjkFallbackSafe(int code)
        {
            return (code >= 0x3000 && code <= 0x30FF) || (code >= 0x3400 && code <= 0x4DBF) ||
                (code >= 0x4E00 && code <= 0x9FFF) || (code >= 0xAC00 && code <= 0xD7AF) ||
                (code >= 0xF900 && code <= 0xFAFF) || (code >= 0xFF00 && code <= 0xFFEF);
        }
        /// <summary>
        /// Resolves a font name to a file and parses each file once, keyed by resolved path. An
        /// unresolvable name returns null without touching the cache.
        /// </summary>
        private static ShxGlyphSet LoadShx(string font, Dictionary<string, ShxGlyphSet> cache)
        {
            string file = ResolveFontFile(font);
            if (file == null) return null;
            if (!cache.TryGetValue(file, out var glyphs)) cache[file] = glyphs = ShxFontInspector.Read(file);
            return glyphs;
        }
        /// <summary>
        /// Returns a predicate telling whether a code point renders with the style's current fonts.
        /// When coverage cannot be judged it returns null plus a reason, and BuildFontFixes then
        /// leaves the style unchanged.
        /// </summary>
        private static Func<int, bool> StyleCoverage(TextStyleStat st, FontCoverageCatalog catalog,
            Dictionary<string, ShxGlyphSet> shxCache, int codePage, bool trueTypeFallback, out string reason)
        {
            reason = null;
            if (!st.MainIsTtf)
            {
                // For SHX, a missing main font gives a null main set, and ShxStyleCoverage
                // receives it as null.
                var main = st.MainMissing ? null : LoadShx(st.MainFont, shxCache);
                bool bigRequired = !string.IsNullOrEmpty(st.BigFont) && !st.BigMissing;
                var big = bigRequired ? LoadShx(st.BigFont, shxCache) : null;
                // A present main file must parse as a regular SHX and a present big font as a big
                // font; otherwise the character mapping is unknown.
                if (!st.MainMissing && (main == null || main.IsBigFont)) { reason = "SHX主字体格式无法解析字符映射，保留原样"; return null; }
                if (bigRequired && (big == null || !big.IsBigFont)) { reason = "SHX大字体格式无法解析字符映射，保留原样"; return null; }
                var coverage = new ShxStyleCoverage(main, big, codePage);
                // Big-font decoding depends on the code page, so an unusable code page makes
                // coverage undeterminable.
                if (!coverage.IsDeterminable) { reason = "无法加载系统代码页以读取SHX大字体，保留原样"; return null; }
                return coverage.Covers;
            }
            // A bare .ttc file name without a family cannot tell which face of the collection is
            // displayed.
            if (!st.MainMissing && string.IsNullOrWhiteSpace(st.FontFamily) &&
                string.Equals(Path.GetExtension(st.MainFont), ".ttc", StringComparison.OrdinalIgnoreCase))
            { reason = "仅有TTC文件名、无字体名，无法确认显示效果，保留原样"; return null; }
            // Looks up coverage by family name first, then by file name.
            var glyphs = catalog.OriginalCoverage(st.FontFamily) ?? catalog.OriginalCoverage(st.MainFont);
            // A missing TrueType font with no catalog data covers nothing, so every entry with at
            // least one code becomes a repair candidate. A present but unreadable font is left
            // alone.
            if (glyphs == null) { if (st.MainMissing) return _ => false; reason = "原字体存在但无法读取字符覆盖，保留原样"; return null; }
            if (!trueTypeFallback) return glyphs;
            // On fallback hosts, a code counts as covered if the font has it or it lies in the
            // fallback ranges.
            return code => glyphs(code) || IsCjkFallbackSafe(code);
        }
        /// <summary>
        /// Plans whole-style rebinds without inspecting individual texts. Every fix has
        /// StyleInPlace set and no Targets, so ApplyFontFixes edits the style record itself.
        /// </summary>
        private static List<FontFix> BuildStyleLevelFontFixes(Dictionary<ObjectId, TextStyleStat> stats,
            out List<FontUnfixable> unfixable)
        {
            var fixes = new List<FontFix>();
            unfixable = new List<FontUnfixable>();
            Version hostVersion = null;
            try { hostVersion = Gssoft.Gscad.ApplicationServices.Core.Application.Version; } catch { }
            bool autoRepair = FontRepairGuards.IsAutomaticRepairAllowed(hostVersion, HostPlatform.Kind);
            // Chosen lazily and only once, then shared by every missing style in this run.
            FontCoverageCatalog.Face repairFace = null;
            // Sorting names case-insensitively keeps fixes and diagnostics in a stable order.
            foreach (var st in stats.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                // An installed family with the style's name lets FontRepairGuards tell a dead file
                // path apart from a truly absent font.
                FontCoverageCatalog.Face postFace = null;
                if (!string.IsNullOrWhiteSpace(st.FontFamily))
                    postFace = FontCoverageCatalog.TryResolveInstalledFamily(st.FontFamily);
                bool postAvailable = postFace != null;
                bool effectiveMissing = FontRepairGuards.IsStyleLevelEffectivelyMissing(st.MainMissing, postAvailable);
                bool stalePath = FontRepairGuards.IsStyleLevelStalePath(st.MainMissing, postAvailable, st.MainFont, st.FontFamily);
                if (!FontRepairGuards.IsStyleLevelMissingCandidate(effectiveMissing, stalePath, st.IsExternal, st.SpecialFace)) continue;
                // AffectedTexts is 1 because this path counts styles, not texts.
                if (!autoRepair) { unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = HostPlatform.DisplayName + " 字体自动改绑暂时关闭，待布局验证完成", AffectedTexts = 1 }); continue; }
                FontCoverageCatalog.Face face; string why;
                // A stale path rebinds to the installed face of the same family; a genuinely
                // missing font takes the shared repair face.
                if (stalePath) { face = postFace; why = "原字体文件路径失效，按样式改绑已验证的同名字体"; }
                else { if (repairFace == null) repairFace = FontCoverageCatalog.ChooseStyleRepairFace(); face = repairFace; why = "字体文件缺失，按样式改绑优先候选"; }
                if (face == null) { unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = "本机无可用 TrueType 候选，请安装 Tahoma、Arial 或微软雅黑", AffectedTexts = 1 }); continue; }
                fixes.Add(new FontFix { StyleId = st.StyleId, StyleName = st.Name, Reason = why,
                    From = string.IsNullOrEmpty(st.BigFont) ? st.MainFont : st.MainFont + "+" + st.BigFont,
                    To = face.File, Family = face.Family, ExpectedSha256 = face.ExpectedSha256,
                    PackageFile = face.PackageFile, StyleInPlace = true });
            }
            return fixes;
        }
        /// <summary>
        /// Plans per-text repairs. For a missing TrueType file it first tries the catalog's
        /// verified same-family face. Otherwise it checks coverage, collects entries with uncovered
        /// codes and picks one face for all of them or, failing that, one face per entry.
        /// </summary>
        private static List<FontFix> BuildFontFixes(Dictionary<ObjectId, TextStyleStat> stats,
            out List<FontUnfixable> unfixable)
        {
            var fixes = new List<FontFix>();
            unfixable = new List<FontUnfixable>();
            var catalog = CreateRepairCatalog();
            // Shared across all styles, so an SHX file used by several styles is parsed once.
            var shxCache = new Dictionary<string, ShxGlyphSet>(StringComparer.OrdinalIgnoreCase);
            int codePage = HostAnsiCodePage();
            Version hostVersion = null;
            try { hostVersion = Gssoft.Gscad.ApplicationServices.Core.Application.Version; } catch { }
            bool autoRepair = FontRepairGuards.IsAutomaticRepairAllowed(hostVersion, HostPlatform.Kind);
            bool trueTypeFallback = HostFallsBackForNonLatinTrueType();
            foreach (var st in stats.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (st.Entries.Count == 0 || st.IsExternal) continue;
                // When this is true, MustRemainUnchanged keeps every entry of the style as it is.
                var specialProtected = FontRepairGuards.ProtectsSpecialFace(st.SpecialFace, st.MainMissing);
                if (autoRepair && st.MainIsTtf && st.MainMissing)
                {
                    var original = catalog.Find(st.FontFamily) ?? catalog.Find(st.MainFont);
                    int rebindProtected;
                    // Returns the entries that may be rebound and counts, in rebindProtected,
                    // those that must stay unchanged.
                    var rebindable = FontRepairGuards.FilterAutomaticallyRebindable(st.Entries,
                        e => FontRepairGuards.MustRemainUnchanged(specialProtected, e.UnsafeFormatting, e.LostCharacters),
                        out rebindProtected);
                    // The original face must cover the codes of all rebindable entries together.
                    // If any condition fails, control falls through to the general coverage check
                    // below.
                    if (!specialProtected && original != null && rebindable.Count > 0 && original.Covers(rebindable.SelectMany(e => e.Codes)) &&
                        FontRepairGuards.NeedsVerifiedOriginalRebind(st.MainMissing, st.MainFont, st.FontFamily))
                    {
                        fixes.Add(NewFix(st, original, "原字体文件路径失效，改绑已验证的同名字体", rebindable));
                        if (rebindProtected > 0) unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = "粗斜体样式、内嵌字体格式或原文已含问号，需人工核对", AffectedTexts = rebindProtected });
                        continue;
                    }
                }
                string why; Func<int, bool> glyphs = StyleCoverage(st, catalog, shxCache, codePage,
                    trueTypeFallback, out why);
                // A null predicate means coverage could not be judged; see StyleCoverage.
                if (glyphs == null)
                {
                    // 字体文件均在且文字全为 ASCII 时不提诊断
                    if (!st.MainMissing && !st.BigMissing &&
                        !st.Entries.Any(e => e.Codes.Any(c => c > 127))) continue;
                    unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = why,
                        AffectedTexts = st.Entries.Count });
                    continue;
                }
                var miss = new List<FontTextEntry>();
                int protectedText = 0;
                // Protected entries are only counted, never added to miss, even when their codes
                // are uncovered.
                foreach (var e in st.Entries)
                {
                    if (FontRepairGuards.MustRemainUnchanged(specialProtected, e.UnsafeFormatting, e.LostCharacters)) protectedText++;
                    else if (!e.Codes.All(glyphs)) miss.Add(e);
                }
                if (protectedText > 0) unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = "粗斜体样式、内嵌字体格式或原文已含问号，需人工核对", AffectedTexts = protectedText });
                if (miss.Count == 0) continue;

                if (!autoRepair) { unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = HostPlatform.DisplayName + " 字体自动改绑暂时关闭，待布局验证完成", AffectedTexts = miss.Count }); continue; }
                // The reason depends only on whether either style font file is missing; otherwise
                // the font exists but lacks glyphs.
                string reason = (st.MainMissing || st.BigMissing) ? "字体文件缺失" : "字体缺少所需字形";
                // First tries one face covering the union of missing codes. Example: entries
                // needing {A,B} and {C} need a single face with A, B and C.
                var whole = catalog.Choose(miss.SelectMany(e => e.Codes).Distinct());
                if (whole != null)
                {
                    fixes.Add(NewFix(st, whole, reason, miss));
                    continue;
                }
                // 没有单字体覆盖全部字形时逐文本选字体；每文本恰好一个目标。
                var groups = new Dictionary<string, FontFix>(StringComparer.OrdinalIgnoreCase);
                int unable = 0;
                foreach (var e in miss)
                {
                    var face = catalog.Choose(e.Codes);
                    if (face == null) { unable++; continue; }
                    FontFix fix;
                    // Entries choosing the same face file share one FontFix, so ApplyFontFixes
                    // creates one cloned style per face file.
                    if (!groups.TryGetValue(face.File, out fix))
                    {
                        fix = NewFix(st, face, reason, new List<FontTextEntry>());
                        groups[face.File] = fix; fixes.Add(fix);
                    }
                    fix.Targets.Add(e.Id);
                }
                // Entries with no full-coverage face keep their style and are reported with their
                // count.
                if (unable > 0)
                    unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name,
                        From = "无完整覆盖所需字符的TrueType候选", AffectedTexts = unable });
            }
            return fixes;
        }
        /// <summary>
        /// Copies the target ids into the fix. When targets are added afterwards, as in the
        /// per-text grouping, an empty list is passed.
        /// </summary>
        private static FontFix NewFix(TextStyleStat st, FontCoverageCatalog.Face face, string reason,
            List<FontTextEntry> targets)
        {
            return new FontFix {
                StyleId = st.StyleId, StyleName = st.Name, Reason = reason,
                From = string.IsNullOrEmpty(st.BigFont) ? st.MainFont : st.MainFont + "+" + st.BigFont,
                To = face.File, Family = face.Family, ExpectedSha256 = face.ExpectedSha256,
                PackageFile = face.PackageFile,
                Targets = targets.Select(e => e.Id).ToList() };
        }
        /// <summary>派生样式与文本改绑；所有对象均位于调用者事务中。</summary>
        private static int ApplyFontFixes(Database db, List<FontFix> fixes, Transaction tr)
        {
            // Counts one for each in-place style plus the number of rebound texts for each cloned
            // style.
            int applied = 0;
            // Opened for write because cloned styles are added to the table.
            var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
            foreach (var f in fixes)
            {
                string why;
                // The font file and, when set, the package file must both match ExpectedSha256
                // before anything changes. The throw leaves the caller to abort its transaction.
                if (!FontRepairGuards.TryVerifyCandidateFile(f.To, f.ExpectedSha256, out why) ||
                    (!string.IsNullOrEmpty(f.PackageFile) &&
                     !FontRepairGuards.TryVerifyCandidateFile(f.PackageFile, f.ExpectedSha256, out why)))
                    throw new InvalidOperationException("字体候选Apply前SHA/静态校验失败(" + why + ")，已回滚。");
                string canonical;
                // The family is normalized to the name System.Drawing reports for it.
                using (var host = new System.Drawing.FontFamily(f.Family)) canonical = host.Name;
                int charSet = 0;
                // Three families get a fixed character set value; all others keep 0.
                if (string.Equals(f.Family, "Noto Sans Arabic", StringComparison.Ordinal)) charSet = 178;
                else if (string.Equals(f.Family, "Noto Sans Thai Looped", StringComparison.Ordinal)) charSet = 222;
                else if (string.Equals(f.Family, "Noto Serif Hebrew", StringComparison.Ordinal)) charSet = 177;
                // Editing the style in place moves every object that uses it. Bold and italic are
                // kept and the big font is cleared, since a TrueType file replaces it.
                if (f.StyleInPlace)
                {
                    var live = (TextStyleTableRecord)tr.GetObject(f.StyleId, OpenMode.ForWrite);
                    bool bold = live.Font.Bold, italic = live.Font.Italic;
                    live.FileName = f.To; live.BigFontFileName = string.Empty;
                    live.Font = new FontDescriptor(canonical, bold, italic, charSet, 0);
                    applied++;
                    continue;
                }
                // The original style is left untouched; a clone with a unique generated name gets
                // the new font, and only the listed targets move to it.
                var status = (TextStyleTableRecord)tr.GetObject(f.StyleId, OpenMode.ForRead);
                var clone = (TextStyleTableRecord)status.Clone();
                clone.Name = "DRARAZO_FONT_" + Guid.NewGuid().ToString("N");
                clone.FileName = f.To; clone.BigFontFileName = string.Empty;
                clone.Font = new FontDescriptor(canonical, status.Font.Bold, status.Font.Italic, charSet, 0);
                // The clone must be added to the table before it is registered with the
                // transaction, and its ObjectId is used for the rebinds below.
                styles.Add(clone); tr.AddNewlyCreatedDBObject(clone, true);
                foreach (var id in f.Targets)
                    if (!RebindFontText(tr.GetObject(id, OpenMode.ForWrite, false, true), f.StyleId, clone.ObjectId))
                        throw new InvalidOperationException("字体修复对象与诊断不一致，已回滚。");
                applied += f.Targets.Count;
            }
            return applied;
        }
        /// <summary>
        /// Moves an object from the style "from" to "to" only while it still uses "from". It
        /// returns false for a mismatch or an unsupported type, and ApplyFontFixes treats false as
        /// an error.
        /// </summary>
        private static bool RebindFontText(DBObject obj, ObjectId from, ObjectId to)
        {
            if (obj is DBText t) { if (t.TextStyleId != from) return false; t.TextStyleId = to; return true; }
            if (obj is MText m) { if (m.TextStyleId != from) return false; m.TextStyleId = to; return true; }
            // The dimension block is recomputed so the displayed text uses the new style.
            if (obj is Dimension d) { if (d.TextStyleId != from) return false; d.TextStyleId = to; d.RecomputeDimensionBlock(true); return true; }
            var leader = obj as MLeader;
            if (leader != null)
            {
                if (leader.TextStyleId != from) return false;
                leader.TextStyleId = to;
                var content = leader.MText;
                // The MText content's own style is changed too and then assigned back to the
                // leader.
                if (content != null) { content.TextStyleId = to; leader.MText = content; }
                return true;
            }
            return false;
        }
        /// <summary>遍历块内对象及块参照的属性。</summary>
        private static IEnumerable<ObjectId> EnumerateFontTextIds(BlockTableRecord block, Transaction tr)
        {
            foreach (ObjectId id in block)
            {
                if (id.IsErased) continue; yield return id;
                var b = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (b == null) continue;
                foreach (ObjectId aid in b.AttributeCollection) if (!aid.IsErased) yield return aid;
            }
        }
        /// <summary>字体替换的自证诊断：替换了什么、为什么。</summary>
        private static void PrintFontDiagnosis(Editor ed, List<string> files, Dictionary<ObjectId, TextStyleStat> stats,
            List<FontFix> fixes, List<FontUnfixable> unfixable, bool deepScan)
        {
            FWrite(ed, "\n-------------------------------------------------------");
            FWrite(ed, string.Format("\n[字体诊断] {0}", string.Join("、", files.ToArray())));
            // Counts cover all styles, not only those with fixes.
            int miss = stats.Values.Count(s => s.MainMissing), bigMiss = stats.Values.Count(s => s.BigMissing);
            // The style-level layout is used without a deep scan when there are no fixes or every
            // fix is in-place. Per-text counts appear only otherwise.
            if (!deepScan && (fixes.Count == 0 || fixes.All(f => f.StyleInPlace)))
            {
                FWrite(ed, string.Format("\n  文本样式 {0} 个：主字体缺失 {1} / 大字体缺失 {2}；可按样式修复 {3} 个",
                    stats.Count, miss, bigMiss, fixes.Count));
                foreach (var f in fixes)
                    FWrite(ed, string.Format("\n    · [{0}] 样式「{1}」：{2} → {3}", f.Reason, f.StyleName, f.From, f.Family));
                foreach (var u in unfixable ?? new List<FontUnfixable>())
                    FWrite(ed, string.Format("\n    · [保持原样] 样式「{0}」：{1}", u.StyleName, u.From));
            }
            else
            {
                FWrite(ed, string.Format("\n  文本样式 {0} 个：主字体缺失 {1} / 大字体缺失 {2}；可修复 {3} 处文字",
                    stats.Count, miss, bigMiss, fixes.Sum(f => f.Targets.Count)));
                foreach (var f in fixes)
                    FWrite(ed, string.Format("\n    · [{0}] 样式「{1}」 {2} 处文字：{3} → {4}",
                        f.Reason, f.StyleName, f.Targets.Count, f.From, f.Family));
                foreach (var u in unfixable ?? new List<FontUnfixable>())
                    FWrite(ed, string.Format("\n    · [保持原样] 样式「{0}」 {1} 处文字：{2}",
                        u.StyleName, u.AffectedTexts, u.From));
            }
            // The hint is flattened onto one line by replacing its line breaks with spaces.
            string install = BuildCustomerFontInstallHint(unfixable);
            if (!string.IsNullOrEmpty(install))
                FWrite(ed, "\n  [安装提示] " + install.Replace("\n", " "));
            FWrite(ed, "\n-------------------------------------------------------");
        }
        /// <summary>
        /// The extension check ignores case, and .otf files also count as TrueType here.
        /// </summary>
        private static bool IsTtfName(string file)
        {
            if (string.IsNullOrEmpty(file)) return false;
            string l = file.ToLowerInvariant();
            return l.EndsWith(".ttf") || l.EndsWith(".ttc") || l.EndsWith(".otf");
        }
        /// <summary>
        /// A font counts as available whenever ResolveFontFile finds a file for it.
        /// </summary>
        private static bool FontAvailable(string fontFile) { return ResolveFontFile(fontFile) != null; }
    }
}
