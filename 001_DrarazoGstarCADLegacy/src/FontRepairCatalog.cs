/*
 * Builds a catalog of font faces that can supply glyphs, for choosing a replacement font that
 * covers the characters a repair needs. The constructor scans the installed WPF system families
 * and keeps each normal-style face whose file passes a static-TrueType header check. It then uses
 * a predicate from FontPackCatalog.ControlledIdentity to drop installed faces that look like pack
 * fonts. Next, FontPackCatalog.Load adds pack faces listed in an adjacent font-pack.xml manifest,
 * each checked by hash against registered copies. Find, Choose and OriginalCoverage answer lookups
 * against that list, and FontFileInspector supplies the hashing and header parsing that every
 * stage relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using FontFamily = System.Windows.Media.FontFamily;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Catalog of glyph providers built from the system font list. A
    /// candidate is admitted only from a regular file read in place (never
    /// extracted, never installed) whose file can be located exactly.
    /// Shipped pack faces are added only after their manifest identity has
    /// been verified.
    /// </summary>
    internal sealed class FontCoverageCatalog
    {
        /// <summary>
        /// Style-repair preference order. Names that are not installed,
        /// ambiguous, or whose face cannot be validated are skipped.
        /// </summary>
        internal static readonly string[] StyleRepairPreferredFamilies = new[]
        {
            "Tahoma", "Arial", "Microsoft YaHei", "微软雅黑", "SimSun", "宋体",
            "Arial Unicode MS", "Noto Sans CJK SC", "Noto Sans",
        };

        /// <summary>
        /// One candidate face. Pack faces carry ExpectedSha256 and PackageFile; faces from the
        /// installed scan or TryResolveInstalledFamily leave both null.
        /// </summary>
        internal sealed class Face
        {
            /// <summary>
            /// File is the path that is actually used, which for a pack face is the registered
            /// copy; PackageFile is the shipped copy in the pack directory.
            /// </summary>
            internal string Family, File, PackageFile; internal GlyphTypeface Glyphs; internal string ExpectedSha256;
            internal string[] Aliases;
            /// <summary>
            /// Re-checks the face on each call instead of trusting the scan. A face with no
            /// expected hash only needs its file to exist. A pack face needs the hash of File, and
            /// of PackageFile when one is set, to equal ExpectedSha256, and File must still pass
            /// the header check. Any I/O exception gives false.
            /// </summary>
            internal bool IsCurrent() {
                try {
                    if (!System.IO.File.Exists(File)) return false;
                    if (ExpectedSha256 == null) return true;
                    if (!string.Equals(FontFileInspector.Sha256(File), ExpectedSha256,
                        StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.IsNullOrEmpty(PackageFile) && (!System.IO.File.Exists(PackageFile) || !string.Equals(
                        FontFileInspector.Sha256(PackageFile), ExpectedSha256, StringComparison.OrdinalIgnoreCase))) return false;
                    return FontFileInspector.IsStaticTrueType(File);
                } catch { return false; }
            }
            /// <summary>
            /// Glyph id 0 is the missing-glyph entry in TrueType, so a mapping to 0 counts as not
            /// covered. An empty sequence is vacuously covered, which is why Choose rejects empty
            /// input first.
            /// </summary>
            internal bool Covers(IEnumerable<int> codes) =>
                codes.All(c => Glyphs.CharacterToGlyphMap.ContainsKey(c) && Glyphs.CharacterToGlyphMap[c] != 0);
            /// <summary>
            /// Blank names never match. Otherwise the family or any alias must match, ignoring
            /// case.
            /// </summary>
            internal bool MatchesName(string name) => !string.IsNullOrWhiteSpace(name) &&
                (string.Equals(Family, name, StringComparison.OrdinalIgnoreCase) ||
                 (Aliases != null && Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Installed faces in family-name order, followed by pack faces in manifest order. Choose
        /// and Find take the first qualifying entry, so this order decides ties.
        /// </summary>
        private readonly List<Face> _faces = new List<Face>();
        /// <summary>
        /// Keys of faces that failed the static TrueType check: family source, full path, file name
        /// and every localized family name, compared ignoring case.
        /// </summary>
        private readonly HashSet<string> _unverified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same keys as _unverified, each mapped to that face's glyph typeface, so that
        /// OriginalCoverage can still report what the rejected font drew. When several families
        /// share a key, the first one in scan order keeps it.
        /// </summary>
        private readonly Dictionary<string, GlyphTypeface> _probe = new Dictionary<string, GlyphTypeface>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// With no pack directory, ControlledIdentity returns a predicate that is always false, so
        /// no installed face is excluded and no pack faces are loaded.
        /// </summary>
        internal FontCoverageCatalog() : this(null, null, null) { }
        internal FontCoverageCatalog(string packDirectory, string hostVersion)
            : this(packDirectory, hostVersion, new SystemFontRegistrationSource()) { }

        /// <summary>
        /// Builds the catalog from every font family installed on this
        /// system that resolves to a readable regular file, then adds the
        /// verified shipped pack faces (replacing installed faces with the
        /// same file).
        /// </summary>
        internal FontCoverageCatalog(string packDirectory, string hostVersion, IFontRegistrationSource registration)
        {
            // requireInventory is true whenever a host version is given. In that case a missing or
            // invalid manifest falls back to excluding installed faces by the built-in list of
            // pack family names.
            var shippedIdentity = FontPackCatalog.ControlledIdentity(
                packDirectory, !string.IsNullOrWhiteSpace(hostVersion));
            // Keep ordering deterministic (this is one startup scan).
            foreach (var family in Fonts.SystemFontFamilies
                .OrderBy(f => f.Source, StringComparer.OrdinalIgnoreCase))
            {
                // Each family is tried on its own, so an exception from one font only skips that
                // family.
                try
                {
                    // Only the regular, normal-weight, normal-stretch face of each family is
                    // examined.
                    Typeface tf = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    if (!tf.TryGetGlyphTypeface(out GlyphTypeface gt)) continue;
                    // Faces whose URI is not a local file that exists, such as resource-backed
                    // fonts, are skipped and not recorded anywhere.
                    if (!gt.FontUri.IsFile || !System.IO.File.Exists(gt.FontUri.LocalPath)) continue;
                    string full = System.IO.Path.GetFullPath(gt.FontUri.LocalPath);
                    // Faces that are not static TrueType files are marked unverified;
                    // they remain available only as probes of original coverage.
                    if (!FontFileInspector.IsStaticTrueType(full)) {
                        // Recorded under several keys so that IsUnverified can match a style's
                        // family name, a full path or a bare file name.
                        _unverified.Add(family.Source); _unverified.Add(full);
                        _unverified.Add(System.IO.Path.GetFileName(full));
                        foreach (string n in gt.FamilyNames.Values) _unverified.Add(n);
                        // Blank aliases are ignored, and an alias already taken by an earlier
                        // family is not overwritten.
                        foreach (string alias in new[] { family.Source, full, System.IO.Path.GetFileName(full) }
                            .Concat(gt.FamilyNames.Values))
                            if (!string.IsNullOrWhiteSpace(alias) && !_probe.ContainsKey(alias)) _probe[alias] = gt;
                        continue;
                    }
                    // Installed faces that carry a controlled pack identity are
                    // left out; only the verified pack entries represent them.
                    var aliases = gt.FamilyNames.Values.Where(n => !string.IsNullOrWhiteSpace(n)).Concat(new[] { family.Source }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    // Aliases hold the file's own family names plus the WPF source name, with
                    // case-insensitive duplicates removed.
                    var candidate = new Face { Family = family.Source, File = full, Glyphs = gt, Aliases = aliases };
                    // Faces claimed by the pack identity are left out here, so only their verified
                    // pack entries can represent them.
                    if (!shippedIdentity(candidate)) _faces.Add(candidate);
                }
                catch
                {
                    // A single unreadable family never aborts the scan.
                }
            }
            // Pack faces need a pack directory, a host version and a registration source together;
            // Load checks the same three and returns nothing otherwise.
            if (!string.IsNullOrWhiteSpace(packDirectory) && !string.IsNullOrWhiteSpace(hostVersion)
                && registration != null)
                foreach (var f in FontPackCatalog.Load(packDirectory, hostVersion, registration))
                {
                    // An installed face with the same path as the registered copy is replaced, so
                    // one file never appears both as installed and as pack.
                    _faces.RemoveAll(existing => string.Equals(existing.File, f.File, StringComparison.OrdinalIgnoreCase));
                    _faces.Add(f);
                }
        }

        /// <summary>Exact face by installed (file or real family) name.</summary>
        internal Face Find(string fileOrFamily)
        {
            // Blank input finds nothing.
            if (string.IsNullOrWhiteSpace(fileOrFamily)) return null;
            // A rooted path is matched against each face's full File or PackageFile, and the first
            // match in list order wins.
            if (Path.IsPathRooted(fileOrFamily))
            {
                // File identities are compared as full paths.
                string full;
                // GetFullPath throws on malformed paths, which is treated here as no match.
                try { full = Path.GetFullPath(fileOrFamily); } catch { return null; }
                return _faces.FirstOrDefault(f => string.Equals(Path.GetFullPath(f.File), full, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(f.PackageFile) && string.Equals(Path.GetFullPath(f.PackageFile), full, StringComparison.OrdinalIgnoreCase)));
            }
            // A bare name matches by family or alias, by exact File string, or by file name alone.
            // For example "arial.ttf" matches a face whose File ends in \arial.ttf.
            var named = _faces.Where(f => f.MatchesName(fileOrFamily) || string.Equals(f.File, fileOrFamily,
                StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(f.File), Path.GetFileName(fileOrFamily),
                StringComparison.OrdinalIgnoreCase)).ToList();
            // A single current pack face wins; several are ambiguous.
            var current = named.Where(f => f.ExpectedSha256 != null && f.IsCurrent()).ToList();
            // Exactly one pack face that is current wins over any installed matches.
            if (current.Count == 1) return current[0];
            // Two or more current pack faces for one name are ambiguous, so no face is returned.
            if (current.Count > 1) return null;
            // Otherwise a result is returned only when all matches share one file. Matches in two
            // different files give null, and no matches give a count of 0 and also null.
            return named.Select(f => f.File).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? named[0] : null;
        }
        /// <summary>
        /// Checks both the given string and its file name, so either a full path or a bare file
        /// name of a rejected font is recognised.
        /// </summary>
        internal bool IsUnverified(string fileOrFamily) { return !string.IsNullOrWhiteSpace(fileOrFamily) && (_unverified.Contains(fileOrFamily) || _unverified.Contains(Path.GetFileName(fileOrFamily))); }

        /// <summary>
        /// The coverage the original rendering used: catalog glyphs first,
        /// then the declared name probed directly among unverified faces,
        /// then its file-name basename. Returns null when no original-intent
        /// evidence exists.
        /// </summary>
        internal Func<int, bool> OriginalCoverage(string fileOrFamily)
        {
            // Blank input means there is no evidence of the original font.
            if (string.IsNullOrWhiteSpace(fileOrFamily)) return null;
            GlyphTypeface gt = Find(fileOrFamily)?.Glyphs;
            // The order is a catalog face via Find, then a rejected face probed by the exact name,
            // then a rejected face probed by the file name of the input.
            if (gt == null && !_probe.TryGetValue(fileOrFamily, out gt))
            {
                // GetFileName may throw on malformed input, which is treated as no evidence.
                string baseName; try { baseName = Path.GetFileName(fileOrFamily); } catch { return null; }
                if (string.IsNullOrEmpty(baseName) || !_probe.TryGetValue(baseName, out gt)) return null;
            }
            // The glyph map is captured once, and the returned function reports a code point as
            // covered only when it maps to a non-zero glyph.
            var gt2 = gt; var map = gt2.CharacterToGlyphMap;
            return code => map.TryGetValue(code, out ushort g) && g != 0;
        }

        /// <summary>
        /// Resolves an explicit replacement family through WPF and accepts
        /// only a readable static TrueType file.
        /// </summary>
        internal static Face TryResolveInstalledFamily(string familyName)
        {
            // The face is built fresh from WPF and never added to _faces, so ExpectedSha256 stays
            // null.
            if (string.IsNullOrWhiteSpace(familyName)) return null;
            try
            {
                FontFamily family = new FontFamily(familyName);
                if (!new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                        .TryGetGlyphTypeface(out GlyphTypeface gt)) return null;
                // The resolved face must come from an existing local file.
                if (!gt.FontUri.IsFile || !File.Exists(gt.FontUri.LocalPath)) return null;
                string full = Path.GetFullPath(gt.FontUri.LocalPath);
                // Fonts that fail the header check are refused here instead of being marked
                // unverified.
                if (!FontFileInspector.IsStaticTrueType(full)) return null;
                // Aliases are the file's family names, the WPF source and the requested name, with
                // duplicates removed ignoring case.
                string[] aliases = gt.FamilyNames.Values.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Concat(new[] { family.Source, familyName }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Family becomes the first alias equal to the request ignoring case. The request
                // is itself in the list, so the spelling from the file's own names is preferred
                // when one matches.
                return new Face { Family = aliases.FirstOrDefault(a => string.Equals(a, familyName,
                    StringComparison.OrdinalIgnoreCase)) ?? family.Source, File = full, Glyphs = gt, Aliases = aliases };
            }
            catch { return null; }
        }

        /// <summary>Default general-purpose style-definition replacement: the
        /// first preferred family that resolves.</summary>
        internal static Face ChooseStyleRepairFace()
        {
            // The caller separately verifies the required codepoints.
            foreach (string name in StyleRepairPreferredFamilies)
            {
                // Names that do not resolve to a static TrueType file are skipped, and the first
                // name that resolves is returned.
                var face = TryResolveInstalledFamily(name);
                if (face != null) return face;
            }
            return null;
        }

        /// <summary>
        /// Chooses a catalog face whose glyph set covers all required
        /// codepoints: a current pack face first, then a preferred installed
        /// family, then any installed face.
        /// </summary>
        internal Face Choose(IEnumerable<int> codes)
        {
            // The codes are read once because Covers enumerates them again for each face.
            var required = codes.ToArray();
            // An empty request returns null and never an arbitrary face.
            if (required.Length == 0) return null;
            // Tier one is the first pack face, in list order, that is current and covers every
            // code.
            Face selected = _faces.FirstOrDefault(f => f.ExpectedSha256 != null && f.IsCurrent() && f.Covers(required));
            if (selected != null) return selected;
            // Tier two walks the preferred names in order through Find. Pack faces are filtered
            // out here because they were already tried above.
            selected = StyleRepairPreferredFamilies.Select(Find).FirstOrDefault(f =>
                f != null && f.ExpectedSha256 == null && f.Covers(required));
            if (selected != null) return selected;
            // Tier three is the first installed face in sorted family order that covers
            // everything.
            return _faces.FirstOrDefault(f => f.ExpectedSha256 == null && f.Covers(required));
        }

        /// <summary>
        /// Codepoints required by a questionable repair. Surrogate pairs stay
        /// together; control characters and ordinary whitespace are not glyph
        /// coverage obligations.
        /// </summary>
        internal static IEnumerable<int> Codes(string text)
        {
            // Null text is treated as empty and yields nothing.
            for (int i = 0; i < (text ?? string.Empty).Length; i++)
            {
                // Whitespace and control characters are skipped, so "A B" yields 65 and 66 only.
                if (char.IsWhiteSpace(text[i]) || char.IsControl(text[i])) continue;
                // A valid pair becomes one scalar, and ++i consumes the low half. D83D DE00 yields
                // 0x1F600. A lone surrogate is yielded as its own UTF-16 value.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length
                    && char.IsLowSurrogate(text[i+1])) yield return char.ConvertToUtf32(text[i], text[++i]);
                else yield return text[i];
            }
        }
    }

    /// <summary>
    /// Shared helpers for content hashing and header-level validation of font files, used by every
    /// check in this file.
    /// </summary>
    internal static class FontFileInspector
    {
        /// <summary>
        /// Returns 64 uppercase hex characters without separators; callers compare them ignoring
        /// case.
        /// </summary>
        internal static string Sha256(string path) { using var f = File.OpenRead(path); using var h = SHA256.Create(); return BitConverter.ToString(h.ComputeHash(f)).Replace("-", ""); }
        /// <summary>
        /// Reads only the sfnt header and table directory, without parsing the table contents.
        /// </summary>
        internal static bool IsStaticTrueType(string path)
        {
            // Only ordinary static TTFs (no variable or CFF outlines) are accepted.
            try
            {
                // .otf/.ttc/.otc and other extensions are rejected.
                if (!Path.GetExtension(path).Equals(".ttf", StringComparison.OrdinalIgnoreCase)) return false;
                using var f = File.OpenRead(path);
                using var r = new BinaryReader(f);
                // 12 bytes is the fixed header size, and files over 64 MiB are refused.
                if (f.Length < 12 || f.Length > 64L*1024*1024) return false;
                // 0x00010000 is the sfnt version for TrueType outlines, which rules out files
                // starting with OTTO or ttcf.
                if (ReadUInt32(r) != 0x00010000u) return false; // classic TrueType only
                // The number of tables must be between 1 and 128, and the directory must fit in
                // the file. With 10 tables the directory ends at 12 + 160 = 172 bytes.
                int tables = ReadUInt16(r); if (tables == 0 || tables > 128 || 12L + tables*16L > f.Length) return false;
                // The header fields before the table records take 12 bytes: version 4, then four
                // 2-byte counts, so the first record starts at offset 12.
                f.Position = 12; var tags = new HashSet<string>(StringComparer.Ordinal); // uint offsets/lengths may be >2 GiB.
                // Each 16-byte record holds a tag, a checksum that is read and ignored, an offset
                // and a length.
                for (int i = 0; i < tables; i++) { string tag = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)); ReadUInt32(r);
                    long offset = ReadUInt32(r), length = ReadUInt32(r);
                    // A repeated tag, a table that starts inside the header or directory, or a
                    // table that runs past the end of the file rejects the file. Offsets and
                    // lengths are read as long values, so the sums cannot overflow.
                    if (!tags.Add(tag) || offset < 12L + tables*16L || offset > f.Length || length > f.Length - offset) return false; }
                // The glyf, loca, cmap and name tables must all be present; fvar marks a variable
                // font and the CFF tags mark CFF outlines.
                return tags.Contains("glyf") && tags.Contains("loca") && tags.Contains("cmap") && tags.Contains("name")
                    && !tags.Contains("fvar") && !tags.Contains("CFF ") && !tags.Contains("CFF2");
            } catch { return false; }                 // corrupt/unreadable is a safe rejection
        }
        /// <summary>
        /// Big-endian reads, as the sfnt format requires. A short read throws, and the caller's
        /// catch turns that into false.
        /// </summary>
        private static uint ReadUInt32(BinaryReader r) { var b=r.ReadBytes(4); if(b.Length!=4)throw new EndOfStreamException(); return (uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3]; }
        /// <summary>
        /// Big-endian 16-bit read that likewise throws on a short read.
        /// </summary>
        private static ushort ReadUInt16(BinaryReader r) { var b=r.ReadBytes(2); if(b.Length!=2)throw new EndOfStreamException(); return (ushort)(b[0]<<8|b[1]); }
    }

    /// <summary>
    /// Reads the adjacent shipped manifest read-only and trusts only byte-identical,
    /// host-version-accepting font files. No font is installed or hard-coded by path.
    /// </summary>
    internal static class FontPackCatalog
    {
        /// <summary>
        /// Returns a predicate that the catalog constructor uses to drop installed faces that stand
        /// for pack fonts.
        /// </summary>
        internal static System.Func<FontCoverageCatalog.Face, bool> ControlledIdentity(
            string directory, bool requireInventory = false)
        {
            var identities = new List<Tuple<string, string, string>>();
            // Built-in family names used whenever the manifest cannot be read or checked.
            var known = new[] { "Noto Sans", "Noto Serif", "Noto Sans Arabic", "Noto Sans Thai Looped",
                "Sarasa Gothic SC", "Noto Serif Hebrew", "Drarazo Engineering Sans" };
            Func<FontCoverageCatalog.Face, bool> fallback =
                face => known.Any(face.MatchesName);
            // Without a directory, either only the built-in names apply (when requireInventory is
            // set) or nothing is treated as a pack font.
            if (string.IsNullOrWhiteSpace(directory)) return requireInventory ? fallback : _ => false;
            try {
                string full = Path.GetFullPath(directory);
                string manifest = SafeFile(full, "font-pack.xml");
                // A missing manifest or one over 128 KiB falls back to the built-in names.
                if (manifest == null || new FileInfo(manifest).Length > 128*1024) return fallback;
                // DTD processing is prohibited, external resolution is disabled and the document
                // is capped at 128K characters.
                System.Xml.XmlReaderSettings s = new System.Xml.XmlReaderSettings { DtdProcessing=System.Xml.DtdProcessing.Prohibit,
                    XmlResolver=null, MaxCharactersInDocument=128*1024 };
                var doc = new System.Xml.XmlDocument{ XmlResolver=null };
                using (var xr = System.Xml.XmlReader.Create(manifest, s)) doc.Load(xr);
                // The root must be FontPack with schema exactly "1".
                if (doc.DocumentElement==null || doc.DocumentElement.Name!="FontPack" || doc.DocumentElement.GetAttribute("schema")!="1") return fallback;
                // The manifest must list between 1 and 32 Font entries.
                var fonts = doc.DocumentElement.SelectNodes("Font"); if (fonts==null||fonts.Count==0||fonts.Count>32) return fallback;
                foreach (System.Xml.XmlElement el in fonts) {
                    string family=el.GetAttribute("family"), relative=el.GetAttribute("file"), sha=el.GetAttribute("sha256");
                    // One malformed entry rejects the whole manifest in favour of the built-in
                    // names; it is not just skipped.
                    if(string.IsNullOrWhiteSpace(family)|| string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(":")
                        || relative.Split(new[] {'/','\\'}).Any(p=>p=="..")) return fallback;
                    // The hash must be exactly 64 hex digits.
                    if(sha.Length!=64||!sha.All(Uri.IsHexDigit)) return fallback;
                    // Only the file name is kept, so a face matches by its name, not by where it
                    // sits.
                    identities.Add(Tuple.Create(family, Path.GetFileName(relative), sha));
                }
            } catch { return fallback; }
            // A face is treated as a pack font when a manifest family and file name both match.
            // Otherwise its file content is hashed and compared with every manifest hash, and if
            // reading fails the built-in names decide.
            return face => {
                if (identities.Any(id => face.MatchesName(id.Item1)
                    && string.Equals(Path.GetFileName(face.File), id.Item2, StringComparison.OrdinalIgnoreCase))) return true;
                try { string sha = FontFileInspector.Sha256(face.File);
                    return identities.Any(id => string.Equals(sha, id.Item3, StringComparison.OrdinalIgnoreCase)); }
                catch { return fallback(face); }
            };
        }


        /// <summary>
        /// Uses the system registration source.
        /// </summary>
        internal static IEnumerable<FontCoverageCatalog.Face> Load(string directory, string hostVersion)
        {
            return Load(directory, hostVersion, new SystemFontRegistrationSource());
        }

        /// <summary>
        /// Returns pack faces whose shipped file, license, any modification record and registered
        /// copy all hash to the manifest values. It returns an empty list on any top-level failure.
        /// </summary>
        internal static IEnumerable<FontCoverageCatalog.Face> Load(
            string directory, string hostVersion, IFontRegistrationSource registration)
        {
            var result = new List<FontCoverageCatalog.Face>();
            // Any missing input means no pack faces.
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(hostVersion) || registration == null) return result;
            try
            {
                string full = Path.GetFullPath(directory);
                string manifest = SafeFile(full, "font-pack.xml");
                // Missing or oversized manifests yield an empty list.
                if (manifest == null || new FileInfo(manifest).Length > 128 * 1024) return result;
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 128 * 1024
                };
                var doc = new System.Xml.XmlDocument { XmlResolver = null };
                using (var reader = System.Xml.XmlReader.Create(manifest, settings)) doc.Load(reader);
                if (doc.DocumentElement == null || doc.DocumentElement.Name != "FontPack" ||
                    doc.DocumentElement.GetAttribute("schema") != "1") return result;
                var fonts = doc.DocumentElement.SelectNodes("Font");
                // Unlike ControlledIdentity, an empty Font list is accepted here and simply
                // produces no faces.
                if (fonts == null || fonts.Count > 32) return result;
                // Registered fonts keyed by the hash of their current file bytes.
                var registered = new Dictionary<string, RegisteredFontInfo>(StringComparer.OrdinalIgnoreCase);
                // A registration is kept only if its file still exists, passes the header check
                // and now hashes to the value it recorded. The first registration for each hash
                // wins.
                foreach (var info in registration.GetRegisteredFonts())
                {
                    if (info == null || string.IsNullOrWhiteSpace(info.Sha256) || string.IsNullOrWhiteSpace(info.FilePath) ||
                        !File.Exists(info.FilePath) || !FontFileInspector.IsStaticTrueType(info.FilePath)) continue;
                    string infoHash = FontFileInspector.Sha256(info.FilePath);
                    if (string.Equals(infoHash, info.Sha256, StringComparison.OrdinalIgnoreCase) && !registered.ContainsKey(infoHash))
                        registered[infoHash] = info;
                }
                // Each entry is checked on its own, and any failed check skips only that entry.
                foreach (System.Xml.XmlElement node in fonts)
                {
                    try
                    {
                        // Entries with an install policy are not handled by this catalog.
                        if (!string.IsNullOrEmpty(node.GetAttribute("installPolicy"))) continue;
                        // The license must be exactly "OFL-1.1" and the format exactly
                        // "static-ttf"; the comparisons are case-sensitive.
                        if (node.GetAttribute("license") != "OFL-1.1" || node.GetAttribute("format") != "static-ttf") continue;
                        // acceptedHosts is split on semicolons without trimming, so "A;B" accepts
                        // host "B" but " B" does not.
                        var hosts = node.GetAttribute("acceptedHosts").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(h => !string.IsNullOrWhiteSpace(h)).ToArray();
                        if (hosts.Length == 0 || !hosts.Contains(hostVersion, StringComparer.Ordinal)) continue;
                        // SafeFile confines both paths to the pack directory. The license file
                        // must also be at most 64 KiB.
                        string fontFile = SafeFile(full, node.GetAttribute("file"));
                        string licenseFile = SafeFile(full, node.GetAttribute("licenseFile"));
                        if (fontFile == null || licenseFile == null || new FileInfo(licenseFile).Length > 64*1024) continue;
                        string expected = node.GetAttribute("sha256");
                        string expectedLicense = node.GetAttribute("licenseSha256");
                        // Only the length is checked here; a value that is not hex can never equal
                        // a computed hash below.
                        if (expected.Length != 64 || expectedLicense.Length != 64) continue;
                        // The shipped font bytes must match the manifest hash.
                        if (!string.Equals(FontFileInspector.Sha256(fontFile), expected, StringComparison.OrdinalIgnoreCase)) continue;
                        // The license text must match its own manifest hash.
                        if (!string.Equals(FontFileInspector.Sha256(licenseFile), expectedLicense, StringComparison.OrdinalIgnoreCase)) continue;
                        string modification = node.GetAttribute("modificationFile");
                        string modificationSha = node.GetAttribute("modificationSha256");
                        // A derived font requires a modification record.
                        if (node.GetAttribute("source").StartsWith("derived-from:", StringComparison.Ordinal)
                            && string.IsNullOrEmpty(modification)) continue;
                        // If either modification attribute is present, the file must exist in the
                        // pack, be at most 64 KiB and hash to modificationSha256.
                        if (!string.IsNullOrEmpty(modification) || !string.IsNullOrEmpty(modificationSha))
                        {
                            string modificationFile = SafeFile(full, modification);
                            if (modificationFile == null || modificationSha.Length != 64 || new FileInfo(modificationFile).Length > 64 * 1024 ||
                                !string.Equals(FontFileInspector.Sha256(modificationFile), modificationSha, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        // The shipped file must also pass the static TrueType header check.
                        if (!FontFileInspector.IsStaticTrueType(fontFile)) continue;
                        // The registered copy is found by the shipped hash, so it must hold
                        // exactly the same bytes as the package file.
                        RegisteredFontInfo info; if (!registered.TryGetValue(expected, out info)) continue;
                        // The registered file must still exist with the same identity.
                        if (!string.Equals(FontFileInspector.Sha256(info.FilePath), expected, StringComparison.OrdinalIgnoreCase)) continue;
                        // Recheck of the registered file, because it may have changed since the
                        // registration table was built.
                        if (!FontFileInspector.IsStaticTrueType(info.FilePath)) continue;
                        GlyphTypeface g = null;
                        // Candidate files for glyph measurement: the registration's probe
                        // file, the registered file, then the shipped package file.
                        var probes = new List<string>();
                        // The probe order is the registration's probe file, then the registered
                        // file, then the shipped file.
                        if (!string.IsNullOrWhiteSpace(info.GlyphProbePath)) probes.Add(Path.GetFullPath(info.GlyphProbePath));
                        probes.Add(Path.GetFullPath(info.FilePath));
                        probes.Add(fontFile);
                        // Distinct drops a path listed twice, for example when the probe path is
                        // the registered file.
                        foreach (string probe in probes.Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            try
                            {
                                if (!File.Exists(probe)) continue;
                                // Hash the exact probe bytes before opening it.
                                string probeBytesHash = FontFileInspector.Sha256(probe);
                                // A probe is opened only if its bytes match the expected hash, so
                                // glyph coverage is measured from an identical copy.
                                if (!string.Equals(probeBytesHash, expected, StringComparison.OrdinalIgnoreCase)) continue;
                                // The first probe that opens without an exception is used; a
                                // failed open moves on to the next candidate.
                                g = new GlyphTypeface(new Uri(probe, UriKind.Absolute));
                                break;
                            }
                            catch { g = null; }
                        }
                        if (g == null) continue;
                        string family = node.GetAttribute("family");
                        if (string.IsNullOrWhiteSpace(family) || g == null) continue;
                        // The declared family must appear among the file's own family
                        // names or the registration's family names.
                        string[] preferredFileFamilies;
                        // If reading the family names throws, the file is treated as having no
                        // names, and only the registration's names can then satisfy the check
                        // below.
                        try { preferredFileFamilies = g.FamilyNames.Values.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray(); }
                        catch { preferredFileFamilies = Array.Empty<string>(); }
                        var familyLookupFamilies = info.FamilyNames ?? Array.Empty<string>();
                        bool fileNameMatches = preferredFileFamilies.Any(n => string.Equals(n, family, StringComparison.OrdinalIgnoreCase));
                        bool familyLookupMatches = familyLookupFamilies.Any(n => string.Equals(n, family, StringComparison.OrdinalIgnoreCase));
                        // The declared family must appear in the file's names or the
                        // registration's names; otherwise a file could be listed under an
                        // arbitrary family.
                        if (!fileNameMatches && !familyLookupMatches) continue;
                        // Aliases are the union of file names, registration names and the declared
                        // family, with duplicates removed ignoring case.
                        var accepted = preferredFileFamilies.Concat(familyLookupFamilies).Concat(new[] { family })
                            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        // File points at the registered copy and PackageFile at the shipped copy;
                        // IsCurrent later re-hashes both against ExpectedSha256.
                        result.Add(new FontCoverageCatalog.Face { Family = family, File = Path.GetFullPath(info.FilePath),
                            PackageFile = fontFile, Glyphs = g, ExpectedSha256 = expected, Aliases = accepted });
                    }
                    catch
                    {
                        // One bad shipped pack entry disables only that candidate.
                    }
                }
            }
            catch
            {
                // Manifest I/O or XML failure yields no pack faces.
            }
            // Faces are returned in manifest order, which the constructor keeps when it appends
            // them.
            return result;
        }

        /// <summary>
        /// Turns a manifest-relative path into a full path only when it stays inside root, exists,
        /// and passes through no reparse point.
        /// </summary>
        private static string SafeFile(string root, string relative)
        {
            // Reject rooted paths and any relative path with an embedded colon
            // (drive-relative forms and alternate data streams).
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) return null;
            // GetFullPath collapses ".." segments, so an escape like "a/../../x" is caught by the
            // prefix test.
            string full = Path.GetFullPath(Path.Combine(root, relative));
            // The root has one separator appended, so a sibling such as "packX" does not pass as a
            // child of "pack".
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return null;
            // Do not follow reparse points through manifest-relative paths.
            for (string cur = full; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
                if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) return null;
            // At this point neither the file nor any ancestor up to the volume root was a reparse
            // point.
            return full;
        }
    }
}
