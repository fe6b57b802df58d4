/*
 * Diagnoses and repairs drawing text whose text-style font cannot show its characters.
 * BuildFontFixes, or BuildStyleLevelFontFixes for whole-style repairs, walks per-style statistics
 * sorted by name and produces FontFix records, plus FontUnfixable notes for what stays as it is.
 * BuildFontFixes judges coverage through StyleCoverage, which reads SHX glyph sets or the TrueType
 * catalog from CreateRepairCatalog. PrintFontDiagnosis reports both lists to the editor, and
 * ApplyFontFixes writes the fixes inside a caller-supplied transaction, either editing a style in
 * place or cloning it and moving each target via RebindFontText. ReadFontText and
 * EnumerateFontTextIds extract the style, sample text and object ids of text-bearing entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drarazo.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Windows API returning the process ANSI code page; used only as the fallback when the
        /// host's SYSCODEPAGE variable gives no usable number.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint GetACP();

        /// <summary>
        /// Returns the text style, the plain text to test for glyph coverage, and whether inline
        /// formatting makes a style-based judgement unreliable. It handles DBText (including
        /// attributes), MText, dimensions and MText-content multileaders, and returns false for
        /// anything else or when style or text is missing.
        /// </summary>
        private static bool ReadFontText(DBObject o, out ObjectId styleId, out string text, out bool unsafeFormatting)
        {
            styleId = ObjectId.Null; text = null; unsafeFormatting = false;
            if (o == null) return false;
            var t = o as DBText;
            if (t != null)
            {
                styleId = t.TextStyleId;
                text = t.TextString;
                var attr = o as AttributeReference;
                var def = o as AttributeDefinition;
                // Multiline attributes carry MText-style content, so they are flagged like MText
                // with inline formatting even though their plain TextString is read.
                unsafeFormatting = (attr != null && attr.IsMTextAttribute) || (def != null && def.IsMTextAttributeDefinition);
                return !styleId.IsNull && text != null;
            }
            var mt = o as MText;
            if (mt != null)
            {
                styleId = mt.TextStyleId;
                text = mt.Text;
                unsafeFormatting = PluginCommands.HasInlineFormatting(mt.Contents);
                return !styleId.IsNull && text != null;
            }
            var dim = o as Dimension;
            if (dim != null)
            {
                styleId = dim.TextStyleId;
                string raw = dim.DimensionText ?? string.Empty;
                unsafeFormatting = PluginCommands.HasInlineFormatting(raw);
                // Paragraph and column break codes are replaced by spaces so they are not tested
                // as characters.
                text = raw.Replace("\\P", " ").Replace("\\X", " ");
                // An empty override or the <> placeholder means the measured value is shown, so
                // digits and separators are appended to the sample. For example "<> mm" becomes "
                // mm 0123456789.,-", and an empty override becomes " 0123456789.,-".
                if (text.Length == 0 || text.Contains("<>")) text = text.Replace("<>", " ") + " 0123456789.,-";
                // Unlike the other branches, success depends only on the style, because text was
                // made non-null above.
                return !styleId.IsNull;
            }
            var leader = o as MLeader;
            if (leader != null && leader.ContentType == ContentType.MTextContent)
            {
                MText leaderText = null;
                // Reading MText from a multileader can throw; any failure is treated like missing
                // content and the object is skipped.
                try { leaderText = leader.MText; } catch { }
                if (leaderText == null) return false;
                styleId = leader.TextStyleId;
                text = leaderText.Text;
                unsafeFormatting = PluginCommands.HasInlineFormatting(leaderText.Contents);
                return !styleId.IsNull && text != null;
            }
            return false;
        }

        /// <summary>
        /// Builds the TrueType candidate catalog from the font pack next to the plugin assembly.
        /// When either the pack folder or the host version cannot be resolved, an empty catalog is
        /// returned instead of failing.
        /// </summary>
        private static FontCoverageCatalog CreateRepairCatalog()
        {
            string assemblyDir = null;
            try { assemblyDir = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location); } catch { }
            string packDir = FontRepairGuards.ResolveFontPackDirectory(assemblyDir);
            string hostVersion = ResolveFontPackHostVersion();
            if (string.IsNullOrWhiteSpace(packDir) || string.IsNullOrWhiteSpace(hostVersion))
                return new FontCoverageCatalog();
            return new FontCoverageCatalog(
                packDir,
                hostVersion,
                new SystemFontRegistrationSource());
        }

        private static string ResolveFontPackHostVersion()
        {
            try
            {
                var version = Application.Version;
                if (version == null) return null;
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}.{1}.{2}.{3}",
                    version.Major,
                    version.Minor,
                    Math.Max(version.Build, 0),
                    Math.Max(version.Revision, 0));
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves the code page used to map SHX big-font bytes to characters, preferring the
        /// host's setting over the process code page. Returns 0 if both lookups fail.
        /// </summary>
        private static int HostAnsiCodePage()
        {
            try
            {
                string syscode = Application.GetSystemVariable("SYSCODEPAGE") as string;
                if (!string.IsNullOrEmpty(syscode))
                {
                    int parsed;
                    // Keeps only the digits of the variable's value, so a value like "ANSI_1252"
                    // parses to 1252; a value with no digits or a zero result falls through to
                    // GetACP.
                    if (int.TryParse(new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(syscode, char.IsDigit))), out parsed)
                        && parsed > 0)
                        return parsed;
                }
            }
            catch { }
            try { return (int)PluginCommands.GetACP(); }
            catch { return 0; }
        }

        /// <summary>
        /// True only for three specific Major.Minor host versions, for which StyleCoverage widens
        /// TrueType coverage with the CJK ranges below. Any other version, or an error reading the
        /// version, gives false.
        /// </summary>
        private static bool HostFallsBackForNonLatinTrueType()
        {
            try
            {
                var version = Application.Version;
                return version != null
                    && ((version.Major == 24 && version.Minor == 3)
                        || (version.Major == 23 && version.Minor == 1)
                        || (version.Major == 25 && version.Minor == 1));
            }
            catch { return false; }
        }

        /// <summary>
        /// Code points in these CJK, kana, Hangul and full-width blocks are counted as displayable
        /// even when the TrueType face lacks them, on hosts where HostFallsBackForNonLatinTrueType
        /// is true.
        /// </summary>
        private static bool IsCjkFallbackSafe(int code)
        {
            return (code >= 0x3000 && code <= 0x30FF)
                || (code >= 0x3400 && code <= 0x4DBF)
                || (code >= 0x4E00 && code <= 0x9FFF)
                || (code >= 0xAC00 && code <= 0xD7AF)
                || (code >= 0xF900 && code <= 0xFAFF)
                || (code >= 0xFF00 && code <= 0xFFEF);
        }

        /// <summary>
        /// Loads SHX glyph data once per resolved file path, matched case-insensitively through the
        /// caller's cache. A null read result is cached too, so a bad file is not re-read. Returns
        /// null when the font name does not resolve to a file.
        /// </summary>
        private static ShxGlyphSet LoadShx(string font, Dictionary<string, ShxGlyphSet> cache)
        {
            string p = ResolveFontFile(font);
            if (p == null) return null;
            ShxGlyphSet r;
            if (!cache.TryGetValue(p, out r)) cache[p] = r = ShxFontInspector.Read(p);
            return r;
        }

        /// <summary>
        /// Returns a predicate telling whether a code point displays in the style, or null with a
        /// reason when coverage cannot be determined. Null means "leave untouched", which differs
        /// from a predicate that rejects everything. A missing TrueType font with no catalog data
        /// returns code =&gt; false, so every non-excluded entry of that style becomes a repair
        /// target.
        /// </summary>
        private static Func<int, bool> StyleCoverage(TextStyleStat st, FontCoverageCatalog catalog, Dictionary<string, ShxGlyphSet> shxCache, int codePage, bool trueTypeFallback, out string reason)
        {
            reason = null;
            if (!st.MainIsTtf)
            {
                // A missing main SHX is passed to ShxStyleCoverage as null rather than rejected;
                // only a present but unreadable file, or one that is really a big font, stops the
                // check.
                ShxGlyphSet main = st.MainMissing ? null : LoadShx(st.MainFont, shxCache);
                bool hasBig = !string.IsNullOrEmpty(st.BigFont) && !st.BigMissing;
                ShxGlyphSet big = hasBig ? LoadShx(st.BigFont, shxCache) : null;
                // A main font that parses as a big font, or a big font that does not, has an
                // unusable character mapping, so coverage is refused.
                if (!st.MainMissing && (main == null || main.IsBigFont)) { reason = "SHX主字体格式无法解析字符映射，保留原样"; return null; }
                if (hasBig && (big == null || !big.IsBigFont)) { reason = "SHX大字体格式无法解析字符映射，保留原样"; return null; }
                var shxCoverage = new ShxStyleCoverage(main, big, codePage);
                if (!shxCoverage.IsDeterminable) { reason = "无法加载系统代码页以读取SHX大字体，保留原样"; return null; }
                return shxCoverage.Covers;
            }
            // A TTC collection named only by file, without a family, cannot be tied to one face,
            // so coverage is refused.
            if (!st.MainMissing && string.IsNullOrWhiteSpace(st.FontFamily)
                && string.Equals(Path.GetExtension(st.MainFont), ".ttc", StringComparison.OrdinalIgnoreCase))
            {
                reason = "仅有TTC文件名、无字体名，无法确认显示效果，保留原样";
                return null;
            }
            // The family name is tried first and the file name is the fallback.
            Func<int, bool> glyphs = catalog.OriginalCoverage(st.FontFamily)
                ?? catalog.OriginalCoverage(st.MainFont);
            if (glyphs == null)
            {
                if (st.MainMissing) return code => false;
                reason = "原字体存在但无法读取字符覆盖，保留原样";
                return null;
            }
            if (!trueTypeFallback) return glyphs;
            // Wrapping keeps the catalog predicate and adds the CJK fallback ranges on the hosts
            // that render them through fallback.
            return code => glyphs(code) || IsCjkFallbackSafe(code);
        }

        /// <summary>
        /// Builds one in-place repair per style whose font is effectively missing or whose file
        /// path is stale, without examining individual texts. AffectedTexts is 1 in these notes
        /// because no texts are counted at style level.
        /// </summary>
        private static List<FontFix> BuildStyleLevelFontFixes(Dictionary<ObjectId, TextStyleStat> stats, out List<FontUnfixable> unfixable)
        {
            var fixes = new List<FontFix>();
            unfixable = new List<FontUnfixable>();
            Version version = null;
            try { version = Application.Version; } catch { }
            bool automaticRepairAllowed = FontRepairGuards.IsAutomaticRepairAllowed(version, HostPlatform.Kind);
            FontCoverageCatalog.Face serviceFallback = null;
            // Sorting by name, case-insensitively, keeps the fix and report order stable between
            // runs.
            foreach (var st in System.Linq.Enumerable.OrderBy(stats.Values, s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                FontCoverageCatalog.Face familyFace = null;
                if (!string.IsNullOrWhiteSpace(st.FontFamily))
                    familyFace = FontCoverageCatalog.TryResolveInstalledFamily(st.FontFamily);
                bool familyInstalled = familyFace != null;
                // A missing file whose family is still installed is not treated as missing; it may
                // instead count as a stale path and be rebound to that installed family.
                bool effectiveMissing = FontRepairGuards.IsStyleLevelEffectivelyMissing(st.MainMissing, familyInstalled);
                bool stalePath = FontRepairGuards.IsStyleLevelStalePath(
                    st.MainMissing, familyInstalled, st.MainFont, st.FontFamily);
                if (!FontRepairGuards.IsStyleLevelMissingCandidate(
                    effectiveMissing, stalePath, st.IsExternal, st.SpecialFace)) continue;
                if (!automaticRepairAllowed)
                {
                    unfixable.Add(new FontUnfixable
                    {
                        StyleId = st.StyleId,
                        StyleName = st.Name,
                        From = HostPlatform.DisplayName + " 字体自动改绑暂时关闭，待布局验证完成",
                        AffectedTexts = 1
                    });
                    continue;
                }
                FontCoverageCatalog.Face face;
                string reason;
                if (stalePath)
                {
                    face = familyFace;
                    reason = "原字体文件路径失效，按样式改绑已验证的同名字体";
                }
                else
                {
                    // The fallback face is chosen once, lazily, and shared by every style that
                    // needs it.
                    if (serviceFallback == null)
                        serviceFallback = FontCoverageCatalog.ChooseStyleRepairFace();
                    face = serviceFallback;
                    reason = "字体文件缺失，按样式改绑优先候选";
                }
                if (face == null)
                {
                    unfixable.Add(new FontUnfixable
                    {
                        StyleId = st.StyleId,
                        StyleName = st.Name,
                        From = "本机无可用 TrueType 候选，请安装 Tahoma、Arial 或微软雅黑",
                        AffectedTexts = 1
                    });
                    continue;
                }
                fixes.Add(new FontFix
                {
                    StyleId = st.StyleId,
                    StyleName = st.Name,
                    Reason = reason,
                    From = string.IsNullOrEmpty(st.BigFont) ? st.MainFont : st.MainFont + "+" + st.BigFont,
                    To = face.File,
                    Family = face.Family,
                    ExpectedSha256 = face.ExpectedSha256,
                    PackageFile = face.PackageFile,
                    StyleInPlace = true
                });
            }
            return fixes;
        }

        /// <summary>
        /// Per-text repair planning. For each style it excludes texts that must stay as they are,
        /// finds texts with characters the current font cannot show, and tries a single catalog
        /// face covering all of them. Failing that, it groups texts by the face that covers each
        /// one. Texts no face covers are counted as unfixable.
        /// </summary>
        private static List<FontFix> BuildFontFixes(Dictionary<ObjectId, TextStyleStat> stats, out List<FontUnfixable> unfixable)
        {
            var fixes = new List<FontFix>();
            unfixable = new List<FontUnfixable>();
            var catalog = CreateRepairCatalog();
            var shxCache = new Dictionary<string, ShxGlyphSet>(StringComparer.OrdinalIgnoreCase);
            int codePage = HostAnsiCodePage();
            Version hostVersion = null;
            try { hostVersion = Application.Version; } catch { }
            bool automaticRepairAllowed = FontRepairGuards.IsAutomaticRepairAllowed(hostVersion, HostPlatform.Kind);
            bool trueTypeFallback = HostFallsBackForNonLatinTrueType();
            foreach (var st in System.Linq.Enumerable.OrderBy(stats.Values, s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Styles with no recorded texts, and external styles, are never repaired or
                // reported.
                if (st.Entries.Count == 0 || st.IsExternal) continue;
                bool specialProtected = FontRepairGuards.ProtectsSpecialFace(st.SpecialFace, st.MainMissing);
                // Before the general coverage path, a missing TrueType file whose same-named face
                // exists in the catalog and covers every eligible text is rebound to that face,
                // and the style is finished.
                if (automaticRepairAllowed && st.MainIsTtf && st.MainMissing)
                {
                    var faceBy = catalog.Find(st.FontFamily) ?? catalog.Find(st.MainFont);
                    int badCasesForNamedFace;
                    var eligibleForNamedFace = FontRepairGuards.FilterAutomaticallyRebindable(
                        st.Entries,
                        e => FontRepairGuards.MustRemainUnchanged(
                            specialProtected, e.UnsafeFormatting, e.LostCharacters),
                        out badCasesForNamedFace);
                    if (!specialProtected && faceBy != null && eligibleForNamedFace.Count > 0
                        && faceBy.Covers(System.Linq.Enumerable.SelectMany(eligibleForNamedFace, e => e.Codes))
                        && FontRepairGuards.NeedsVerifiedOriginalRebind(
                            st.MainMissing, st.MainFont, st.FontFamily))
                    {
                        fixes.Add(NewFix(st, faceBy,
                            "原字体文件路径失效，改绑已验证的同名字体",
                            eligibleForNamedFace));
                        // Excluded entries are reported only when this branch is taken; otherwise
                        // the loop below counts them again.
                        if (badCasesForNamedFace > 0)
                            unfixable.Add(new FontUnfixable
                            {
                                StyleId = st.StyleId,
                                StyleName = st.Name,
                                From = "粗斜体样式、内嵌字体格式或原文已含问号，需人工核对",
                                AffectedTexts = badCasesForNamedFace
                            });
                        continue;
                    }
                }
                string reason;
                var coverage = StyleCoverage(st, catalog, shxCache, codePage, trueTypeFallback, out reason);
                if (coverage == null)
                {
                    // An undeterminable style is reported only when a font is missing or some text
                    // has a non-ASCII code (above 0x7F); pure ASCII text in a present font is
                    // skipped silently.
                    if (st.MainMissing || st.BigMissing
                        || System.Linq.Enumerable.Any(st.Entries, e => System.Linq.Enumerable.Any(e.Codes, c => c > 0x7F)))
                        unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = reason, AffectedTexts = st.Entries.Count });
                    continue;
                }
                var badEntries = new List<FontTextEntry>();
                int badCases = 0;
                foreach (var e in st.Entries)
                {
                    // Protected special faces, unsafe inline formatting and text that already lost
                    // characters are never rebound, only counted.
                    if (FontRepairGuards.MustRemainUnchanged(
                        specialProtected, e.UnsafeFormatting, e.LostCharacters))
                    {
                        badCases++;
                        continue;
                    }
                    // An entry needs repair when any of its code points fails the style coverage
                    // predicate; entries with no codes pass.
                    if (!System.Linq.Enumerable.All(e.Codes, coverage))
                        badEntries.Add(e);
                }
                if (badCases > 0)
                    unfixable.Add(new FontUnfixable
                    {
                        StyleId = st.StyleId,
                        StyleName = st.Name,
                        From = "粗斜体样式、内嵌字体格式或原文已含问号，需人工核对",
                        AffectedTexts = badCases
                    });
                if (badEntries.Count == 0) continue;
                // Even with repair disabled, the excluded entries above were already reported, and
                // the uncovered ones are reported here.
                if (!automaticRepairAllowed)
                {
                    unfixable.Add(new FontUnfixable
                    {
                        StyleId = st.StyleId,
                        StyleName = st.Name,
                        From = HostPlatform.DisplayName + " 字体自动改绑暂时关闭，待布局验证完成",
                        AffectedTexts = badEntries.Count
                    });
                    continue;
                }
                string why = st.MainMissing || st.BigMissing ? "字体文件缺失" : "字体缺少所需字形";

                var needed = System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(badEntries, e => e.Codes));
                // One face covering the distinct codes of all bad entries is preferred, so the
                // style gets a single fix.
                var face = catalog.Choose(needed);
                if (face != null)
                {
                    fixes.Add(NewFix(st, face, why, badEntries));
                    continue;
                }

                // Fallback: each entry picks its own face, and entries sharing a face file share
                // one FontFix, so a style can yield several clones.
                var byFace = new Dictionary<string, FontFix>(StringComparer.OrdinalIgnoreCase);
                int none = 0;
                foreach (var e in badEntries)
                {
                    var f = catalog.Choose(e.Codes);
                    if (f == null) { none++; continue; }
                    FontFix fx;
                    if (!byFace.TryGetValue(f.File, out fx))
                    {
                        byFace[f.File] = fx = NewFix(st, f, why, new List<FontTextEntry>());
                        fixes.Add(fx);
                    }
                    fx.Targets.Add(e.Id);
                }
                if (none > 0)
                    unfixable.Add(new FontUnfixable { StyleId = st.StyleId, StyleName = st.Name, From = "无完整覆盖所需字符的TrueType候选", AffectedTexts = none });
            }
            return fixes;
        }

        /// <summary>
        /// Copies style identity and face details into a FontFix. From joins main and big font with
        /// "+" when a big font is set. Targets holds the entry ids; callers may pass an empty list
        /// and append ids later.
        /// </summary>
        private static FontFix NewFix(TextStyleStat st, FontCoverageCatalog.Face face, string reason, List<FontTextEntry> targets)
        {
            return new FontFix
            {
                StyleId = st.StyleId,
                StyleName = st.Name,
                Reason = reason,
                From = string.IsNullOrEmpty(st.BigFont) ? st.MainFont : st.MainFont + "+" + st.BigFont,
                To = face.File,
                Family = face.Family,
                ExpectedSha256 = face.ExpectedSha256,
                PackageFile = face.PackageFile,
                Targets = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(targets, e => e.Id))
            };
        }

        /// <summary>
        /// Applies fixes in order within tr and returns the count of styles edited in place plus
        /// texts rebound. Every candidate file, and its package file when set, is checked against
        /// the expected SHA-256 before that fix changes anything. A failed check or a target
        /// mismatch throws, stopping the remaining fixes.
        /// </summary>
        private static int ApplyFontFixes(Database db, List<FontFix> fixes, Transaction tr)
        {
            int changed = 0;
            var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
            foreach (var fx in fixes)
            {
                string formatFailure;
                if (!FontRepairGuards.TryVerifyCandidateFile(fx.To, fx.ExpectedSha256, out formatFailure)
                    || (!string.IsNullOrEmpty(fx.PackageFile)
                        && !FontRepairGuards.TryVerifyCandidateFile(
                            fx.PackageFile, fx.ExpectedSha256, out formatFailure)))
                    throw new InvalidOperationException("字体候选Apply前SHA/静态校验失败(" + formatFailure + ")，已回滚。");
                string canonical;
                // Constructing the font family fails if the family is not installed; its Name
                // gives the installed spelling stored in the descriptor.
                using (var installed = new System.Drawing.FontFamily(fx.Family))
                    canonical = installed.Name;
                int charset = 0;
                // Three specific families get a fixed charset value; every other family keeps 0.
                if (string.Equals(fx.Family, "Noto Sans Arabic", StringComparison.Ordinal)) charset = 178;
                else if (string.Equals(fx.Family, "Noto Sans Thai Looped", StringComparison.Ordinal)) charset = 222;
                else if (string.Equals(fx.Family, "Noto Serif Hebrew", StringComparison.Ordinal)) charset = 177;
                if (fx.StyleInPlace)
                {
                    var record = (TextStyleTableRecord)tr.GetObject(fx.StyleId, OpenMode.ForWrite);
                    // 粗/斜体沿用原样式属性
                    bool bold = record.Font.Bold;
                    bool italic = record.Font.Italic;
                    // In-place repair changes every text using the style, counts once per style,
                    // and clears the big font because a TrueType file replaces the SHX pair.
                    record.FileName = fx.To;
                    record.BigFontFileName = "";
                    record.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(canonical, bold, italic, charset, 0);
                    changed++;
                    continue;
                }
                var src = (TextStyleTableRecord)tr.GetObject(fx.StyleId, OpenMode.ForRead);
                var dst = (TextStyleTableRecord)src.Clone();
                // The GUID suffix keeps each cloned style name unique in the style table, even
                // across repeated runs.
                dst.Name = "DRARAZO_FONT_" + System.Guid.NewGuid().ToString("N");
                dst.FileName = fx.To;
                dst.BigFontFileName = "";
                dst.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(canonical, src.Font.Bold, src.Font.Italic, charset, 0);
                styles.Add(dst);
                // The clone must be added to the table and registered with the transaction before
                // its ObjectId is valid for rebinding.
                tr.AddNewlyCreatedDBObject(dst, true);
                foreach (var id in fx.Targets)
                {
                    // Opens erased objects as failures and forces objects on locked layers open,
                    // so a text that no longer matches the diagnosis aborts the batch rather than
                    // being skipped.
                    if (!RebindFontText(tr.GetObject(id, OpenMode.ForWrite, false, true), fx.StyleId, dst.ObjectId))
                        throw new InvalidOperationException("字体修复对象与诊断不一致，已回滚。");
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Moves an object from one style to another only if it still uses the expected source
        /// style. Returns false for a different style or an unsupported type, which ApplyFontFixes
        /// treats as an error.
        /// </summary>
        private static bool RebindFontText(DBObject obj, ObjectId from, ObjectId to)
        {
            var dbText = obj as DBText;
            if (dbText != null)
            {
                if (dbText.TextStyleId != from) return false;
                dbText.TextStyleId = to;
                return true;
            }
            var mtext = obj as MText;
            if (mtext != null)
            {
                if (mtext.TextStyleId != from) return false;
                mtext.TextStyleId = to;
                return true;
            }
            var dim = obj as Dimension;
            if (dim != null)
            {
                if (dim.TextStyleId != from) return false;
                dim.TextStyleId = to;
                // The dimension block is regenerated so its displayed text uses the new style.
                dim.RecomputeDimensionBlock(true);
                return true;
            }
            var leader = obj as MLeader;
            if (leader != null)
            {
                if (leader.TextStyleId != from) return false;
                leader.TextStyleId = to;
                var leaderText = leader.MText;
                if (leaderText != null)
                {
                    leaderText.TextStyleId = to;
                    // The edited MText is assigned back so the leader's text content takes the new
                    // style as well as the leader itself.
                    leader.MText = leaderText;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields every non-erased entity id in the block and, for block references, their
        /// non-erased attribute ids. Nested block definitions are not entered, and each id is
        /// opened for read in tr while enumerating.
        /// </summary>
        private static IEnumerable<ObjectId> EnumerateFontTextIds(BlockTableRecord block, Transaction tr)
        {
            foreach (ObjectId id in block)
            {
                if (id.IsErased) continue;
                yield return id;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                foreach (ObjectId aid in br.AttributeCollection)
                    if (!aid.IsErased) yield return aid;
            }
        }

        /// <summary>
        /// Writes the diagnosis to the command line in one of two layouts. The style-level layout
        /// is used when this is not a deep scan and no fix targets individual texts. Otherwise the
        /// per-text layout shows text counts for each fix and each unfixable note.
        /// </summary>
        private static void PrintFontDiagnosis(Editor ed, List<string> files, Dictionary<ObjectId, TextStyleStat> stats,
            List<FontFix> fixes, List<FontUnfixable> unfixable, bool deepScan)
        {
            FWrite(ed, "\n-------------------------------------------------------");
            FWrite(ed, string.Format("\n[字体诊断] {0}", string.Join("、", files.ToArray())));
            int styleMissing = System.Linq.Enumerable.Count(stats.Values, s => s.MainMissing);
            int bigMissing = System.Linq.Enumerable.Count(stats.Values, s => s.BigMissing);
            // All over an empty list is true, so a shallow scan with no fixes uses the style-level
            // layout.
            if (!deepScan && (fixes.Count == 0 || System.Linq.Enumerable.All(fixes, f => f.StyleInPlace)))
            {
                FWrite(ed, string.Format("\n  文本样式 {0} 个：主字体缺失 {1} / 大字体缺失 {2}；可按样式修复 {3} 个",
                    stats.Count, styleMissing, bigMissing, fixes.Count));
                foreach (var f in fixes)
                    FWrite(ed, string.Format("\n    · [{0}] 样式「{1}」：{2} → {3}", f.Reason, f.StyleName, f.From, f.Family));
                // The unfixable list may be null here, so an empty list stands in.
                foreach (var u in unfixable ?? new List<FontUnfixable>())
                    FWrite(ed, string.Format("\n    · [保持原样] 样式「{0}」：{1}", u.StyleName, u.From));
            }
            else
            {
                FWrite(ed, string.Format("\n  文本样式 {0} 个：主字体缺失 {1} / 大字体缺失 {2}；可修复 {3} 处文字",
                    stats.Count, styleMissing, bigMissing, System.Linq.Enumerable.Sum(fixes, f => f.Targets.Count)));
                foreach (var f in fixes)
                    FWrite(ed, string.Format("\n    · [{0}] 样式「{1}」 {2} 处文字：{3} → {4}",
                        f.Reason, f.StyleName, f.Targets.Count, f.From, f.Family));
                foreach (var u in unfixable ?? new List<FontUnfixable>())
                    FWrite(ed, string.Format("\n    · [保持原样] 样式「{0}」 {1} 处文字：{2}", u.StyleName, u.AffectedTexts, u.From));
            }
            string install = BuildCustomerFontInstallHint(unfixable);
            if (!string.IsNullOrEmpty(install))
                FWrite(ed, "\n  [安装提示] " + install.Replace("\n", " "));
            FWrite(ed, "\n-------------------------------------------------------");
        }

        /// <summary>
        /// Case-insensitive check for TrueType and OpenType file extensions; null or empty names
        /// are not TrueType.
        /// </summary>
        private static bool IsTtfName(string file)
        {
            if (string.IsNullOrEmpty(file)) return false;
            string l = file.ToLowerInvariant();
            return l.EndsWith(".ttf") || l.EndsWith(".ttc") || l.EndsWith(".otf");
        }
    }
}
