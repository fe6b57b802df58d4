/*
 * Builds small drawings with the Cad test helper inside a temporary directory, then checks three
 * pieces of the scan code. ResolveDrawingId is checked for how it turns a fingerprint GUID, a file
 * path or the active document into a drawing id. BlockDefinitionScanPolicy is checked for its
 * block classification order and its skip summary. SelectionTextExtractor is checked for the
 * translation units, counts and ruling lines it returns for a selection. Some tests replace the
 * global active document, so the class saves it at construction and puts it back in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Drarazo.Core.Models.Contracts;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;
using CoreApp = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    /// <summary>Drawing identity, block classification and selection extraction.</summary>
    public class DrawingScanTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, which is handed to Cad.Open and deleted in
        /// Dispose.
        /// </summary>
        readonly TempDir _dir = new TempDir();
        /// <summary>
        /// Saved before any test changes MdiActiveDocument, so one test's active document does not
        /// leak into the next test.
        /// </summary>
        readonly Document _previousActive = CoreApp.DocumentManager.MdiActiveDocument;

        public void Dispose()
        {
            CoreApp.DocumentManager.MdiActiveDocument = _previousActive;
            _dir.Dispose();
        }

        /// <summary>
        /// Rebuilds the expected path-based id. The full path is upper-cased with the invariant
        /// culture and hashed with SHA-256 over its UTF-8 bytes. The first 16 bytes become 32
        /// uppercase hex digits after the 9-character "DWG_HASH_" prefix, giving 41 characters.
        /// </summary>
        static string PathHash(string path)
        {
            using (var sha = SHA256.Create())
                return "DWG_HASH_" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())).Take(16).Select(b => b.ToString("X2")));
        }

        // ---- CadDrawingIdentity ----

        [Theory]
        [InlineData("{0a1b2c3d-4e5f-6789-abcd-ef0123456789}")]
        [InlineData("0A1B2C3D4E5F6789ABCDEF0123456789")]
        [InlineData(" 0a1b2c3d-4E5F-6789-abcd-EF0123456789 ")]
        public void ResolveDrawingId_NormalizesEveryFormOfTheFingerprintGuid(string fingerprint)
        {
            // Braces, hyphens, surrounding spaces and lower case are all dropped or normalised, so
            // the three inline forms give one id.
            var db = Cad.Open(_dir, "TEXT 0 0 0 2.5 A");
            Cad.SetFingerprint(db, fingerprint);
            Assert.Equal("DWG_GUID_0A1B2C3D4E5F6789ABCDEF0123456789", CadDrawingIdentity.ResolveDrawingId(db));
            // db wins over the document passed beside it.
            Assert.Equal("DWG_GUID_0A1B2C3D4E5F6789ABCDEF0123456789",
                CadDrawingIdentity.ResolveDrawingId(db, new Document(new Database(false, true), "/elsewhere/other.dwg")));
        }

        /// <summary>
        /// Neither of these fingerprint values is taken as an identity, so the id falls back to the
        /// drawing's file path.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{00000000-0000-0000-0000-000000000000}")]
        public void ResolveDrawingId_WithoutAUsableFingerprint_HashesTheUpperCasedFilePath(string fingerprint)
        {
            var db = Cad.Open(_dir, "TEXT 0 0 0 2.5 A");
            Cad.SetFingerprint(db, fingerprint);

            string id = CadDrawingIdentity.ResolveDrawingId(db);
            Assert.Equal(PathHash(db.Filename), id);
            // The length is 9 prefix characters plus 32 hex digits.
            Assert.Equal(41, id.Length);
            // A path differing only in case names the same drawing.
            Assert.Equal(id, CadDrawingIdentity.ResolveDrawingId(null, new Document(NoIdentity(), db.Filename.ToUpperInvariant())));
        }

        /// <summary>
        /// Gives a database with neither a fingerprint nor a file name, so only an active document
        /// can supply its identity.
        /// </summary>
        static Database NoIdentity()
        {
            var db = new Database(false, true);   // never read from a file: no file name
            Cad.SetFingerprint(db, "");
            return db;
        }

        /// <summary>
        /// The active document's name is used only when that document wraps the same database and
        /// its path is absolute. Otherwise the result is null.
        /// </summary>
        [Theory]
        [InlineData("sameDatabase", "/drawings/active.dwg", true)]
        [InlineData("otherDatabase", "/drawings/active.dwg", false)]   // another drawing's path is never taken
        [InlineData("sameDatabase", "relative/active.dwg", false)]     // no stable location
        [InlineData("noDocument", null, false)]
        public void ResolveDrawingId_WithoutFingerprintOrFile_UsesOnlyTheActiveDocumentOfThatDatabase(string active, string name, bool resolved)
        {
            var db = NoIdentity();
            // Replaces the global active document; Dispose restores the saved one.
            CoreApp.DocumentManager.MdiActiveDocument = active == "noDocument" ? null
                : new Document(active == "sameDatabase" ? db : new Database(false, true), name);

            Assert.Equal(resolved ? PathHash(name) : null, CadDrawingIdentity.ResolveDrawingId(db));
        }

        [Fact]
        public void ResolveDrawingId_WithNoInputs_IsNull()
        {
            // An active document with a usable path is present, yet null inputs still give null.
            // The active document is only consulted for a given database.
            CoreApp.DocumentManager.MdiActiveDocument = new Document(new Database(false, true), "/drawings/active.dwg");
            Assert.Null(CadDrawingIdentity.ResolveDrawingId(null, null));
        }

        // ---- BlockDefinitionScanPolicy ----

        [Theory]
        // readRef, readDef, anonymous, dynRef, dynDef, xref
        [InlineData(false, true, false, true, true, true, BlockDefinitionKind.UnknownFailClosed)]   // a read failure beats every flag
        [InlineData(true, false, false, false, false, false, BlockDefinitionKind.UnknownFailClosed)]
        [InlineData(true, true, true, true, true, true, BlockDefinitionKind.ExternalReference)]     // xref before dynamic
        [InlineData(true, true, true, true, true, false, BlockDefinitionKind.DynamicDefinition)]    // definition before reference
        [InlineData(true, true, true, true, false, false, BlockDefinitionKind.DynamicVariant)]
        [InlineData(true, true, false, false, false, false, BlockDefinitionKind.NamedStatic)]
        [InlineData(true, true, true, false, false, false, BlockDefinitionKind.AnonymousStatic)]
        public void Classify_AppliesItsChecksInOrder_AndOnlyNamedStaticAndVariantsGiveDefinitionText(
            bool readRef, bool readDef, bool anonymous, bool dynRef, bool dynDef, bool xref, BlockDefinitionKind expected)
        {
            // The cases fix the precedence. A failed read of either the reference or the
            // definition gives UnknownFailClosed first. After that come xref, dynamic definition,
            // dynamic reference (DynamicVariant) and anonymous, in that order. Otherwise the block
            // is NamedStatic.
            var kind = BlockDefinitionScanPolicy.Classify(readRef, readDef, anonymous, dynRef, dynDef, xref);
            Assert.Equal(expected, kind);
            // Only NamedStatic and DynamicVariant give definition text; every other kind yields
            // false.
            Assert.Equal(kind == BlockDefinitionKind.NamedStatic || kind == BlockDefinitionKind.DynamicVariant,
                BlockDefinitionScanPolicy.ShouldExtractDefinitionText(kind));
        }

        /// <summary>
        /// Definitions alone yield an empty summary. The reference part appears when there are
        /// references, the unknown part when there are failures, and both present are joined by a
        /// full-width semicolon.
        /// </summary>
        [Theory]
        [InlineData(0, 5, 0, "")]   // definitions alone say nothing
        [InlineData(3, 2, 0, "动态块定义内容安全跳过：3个引用，2个已识别独立定义（定义内容未送云、不计费）")]
        [InlineData(0, 0, 4, "块分类读取失败保守跳过：4个引用（定义内容未送云、不计费）")]
        [InlineData(1, 1, 2, "动态块定义内容安全跳过：1个引用，1个已识别独立定义（定义内容未送云、不计费）；块分类读取失败保守跳过：2个引用（定义内容未送云、不计费）")]
        public void BuildSkipSummary_JoinsTheReferenceAndUnknownParts(int references, int definitions, int unknown, string expected)
        {
            Assert.Equal(expected, BlockDefinitionScanPolicy.BuildSkipSummary(references, definitions, unknown));
        }

        // ---- SelectionTextExtractor ----

        static ObjectId[] All(Database db) => Cad.ModelSpace(db).Select(e => e.ObjectId).ToArray();

        [Fact]
        public void ExtractFromSelection_MakesOneUnitPerTextTableCellAndAttribute()
        {
            // One text, one mtext, a 2x2 table with two filled cells, and one insert carrying two
            // attributes that share the tag NAME.
            var db = Cad.Open(_dir,
                "TEXT NOTES 0 20 2.5 水泵房",
                "MTEXT 0 40 20 3.5 总说明\\P墙体为混凝土",
                "TABLE 0 100 0 2 2",
                "CELL 0 0 设备",
                "CELL 1 1 数量",
                "INSERT 0 200 0 TITLE",
                "ATTRIB 0 200 0 2.5 NAME 图名",
                "ATTRIB 0 200 5 2.5 NAME 副图名");
            var ms = Cad.ModelSpace(db);
            // The exact-type check keeps subclasses out, since OfType<T> alone would also match
            // types derived from T.
            string H<T>() where T : Entity => ms.OfType<T>().First(e => e.GetType() == typeof(T)).Handle.ToString();
            // The insert is the block reference that is not a Table, because Table derives from
            // BlockReference.
            var attributes = ms.OfType<BlockReference>().Single(e => !(e is Table)).AttributeCollection.Select(id => id.Handle.ToString()).ToArray();
            string text = H<DBText>(), mtext = H<MText>(), table = H<Table>(), insert = ms.OfType<BlockReference>().Single(e => !(e is Table)).Handle.ToString();

            var r = SelectionTextExtractor.ExtractFromSelection(db, All(db));

            // Only the four top-level entities count as scanned; table cells and attributes do not
            // add to the total.
            Assert.Equal(4, r.TotalScannedObjects);
            // Ids are "H:" plus the owner handle plus a kind suffix. Cells add row and column, so
            // the two filled cells give ":TABLE:0:0" and ":TABLE:1:1". The second NAME attribute
            // adds its own handle to stay unique.
            Assert.Equal(new[]
            {
                "H:" + text + ":DBText", "H:" + mtext + ":MText", "H:" + table + ":TABLE:0:0", "H:" + table + ":TABLE:1:1",
                "H:" + insert + ":ATTR:NAME", "H:" + insert + ":ATTR:NAME:" + attributes[1],   // a repeated tag gets the attribute handle
            }, r.TranslationUnits.Select(u => u.UnitId));
            // MText source text keeps its raw \P paragraph code.
            Assert.Equal(new[] { "水泵房", "总说明\\P墙体为混凝土", "设备", "数量", "图名", "副图名" }, r.TranslationUnits.Select(u => u.SourceText));
            Assert.Equal(new[]
            {
                TranslationUnitType.SingleText, TranslationUnitType.SingleText, TranslationUnitType.TableCell, TranslationUnitType.TableCell,
                TranslationUnitType.Attribute, TranslationUnitType.Attribute,
            }, r.TranslationUnits.Select(u => u.UnitType).ToArray());

            string drawingId = CadDrawingIdentity.ResolveDrawingId(db);
            Assert.All(r.TranslationUnits, u => Assert.Equal(drawingId, u.Locator.DrawingId));
            Assert.All(r.TranslationUnits, u => Assert.Equal(SpaceType.ModelSpace, u.Locator.SpaceType));
            // Unit 3 is the cell at row 1, column 1, located by the table handle. Unit 4 is the
            // first attribute, located by its own handle with the insert as its block reference.
            var cell = r.TranslationUnits[3];
            Assert.Equal(table, cell.Locator.Handle);
            Assert.Equal((1, 1), (cell.Locator.TableRow, cell.Locator.TableColumn));
            var attr = r.TranslationUnits[4];
            Assert.Equal(attributes[0], attr.Locator.Handle);
            Assert.Equal(insert, attr.Locator.BlockReferenceHandle);
            Assert.Equal("NAME", attr.Locator.AttributeTag);
            // The first unit takes its layer, height and insertion point from the DBText.
            var first = r.TranslationUnits[0];
            Assert.Equal("NOTES", first.LayerName);
            Assert.Equal(2.5, first.TextHeight);
            Assert.Equal((0.0, 20.0), (first.Transform.PositionX, first.Transform.PositionY));
            Assert.Equal(0, r.UnsupportedObjectsCount);
        }

        [Fact]
        public void ExtractFromSelection_SkipsLockedLayersAndCountsEachObjectOnce()
        {
            var db = Cad.Open(_dir,
                "LAYER FROZEN_NOTES locked",
                "TEXT FROZEN_NOTES 0 0 2.5 锁定文字",
                "TEXT FROZEN_NOTES 0 5 2.5 另一条",
                "TEXT 0 0 10 2.5 可译文字");
            var ids = All(db);

            // Each id is passed twice plus ObjectId.Null, yet only three objects are counted.
            // Duplicates are counted once and the null id is not counted.
            var r = SelectionTextExtractor.ExtractFromSelection(db, ids.Concat(ids).Concat(new[] { ObjectId.Null }));

            Assert.Equal(3, r.TotalScannedObjects);
            Assert.Equal("可译文字", Assert.Single(r.TranslationUnits).SourceText);
            // The two locked-layer texts are tallied per layer name and yield no units. They are
            // also left out of the type counts, which cover only the one unlocked text.
            Assert.Equal(2, r.LockedLayerSkippedCount);
            Assert.Equal(2, r.LockedLayerNames["FROZEN_NOTES"]);
            Assert.Equal(1, r.ScannedObjectTypeCounts.Values.Sum()); // locked objects are never type-counted
        }

        [Fact]
        public void ExtractFromSelection_KeepsOnlyLinesAroundAGroupOfTexts()
        {
            // One line just below the two texts, one crossing the search box with both ends
            // outside it, and one far away.
            var db = Cad.Open(_dir,
                "TEXT 0 0 0 2.5 名称",
                "MTEXT 0 0 -5 2.5 规格",
                "LINE 0 -2 -8 30 -8",       // just below the texts
                "LINE 0 3 -100 3 100",      // crosses the search box, both ends outside
                "LINE 0 500 500 600 500");  // far away
            var ms = Cad.ModelSpace(db);

            var r = SelectionTextExtractor.ExtractFromSelection(db, All(db));

            Assert.Equal(2, r.TranslationUnits.Count);
            // All three lines are counted as unsupported, even though two of them also come back
            // as ruling lines.
            Assert.Equal(3, r.UnsupportedObjectsCount);             // lines are not text
            // A segment crossing the box is kept even though neither endpoint lies inside it; the
            // far line is dropped.
            Assert.Equal(new[] { (-2.0, -8.0, 30.0, -8.0), (3.0, -100.0, 3.0, 100.0) }, r.RulingLines.Select(l => (l.X1, l.Y1, l.X2, l.Y2)));
            // Each ruling line records the owner handle of the model space that holds the texts.
            string owner = ms[0].OwnerId.Handle.ToString();
            Assert.All(r.RulingLines, l => Assert.Equal(owner, l.OwnerHandle));

            // A single text has no group, so no line context at all.
            var alone = SelectionTextExtractor.ExtractFromSelection(db, new[] { ms[0].ObjectId, ms[2].ObjectId });
            // Even the line right below the text is dropped when the selection has only one text.
            Assert.Empty(alone.RulingLines);
        }

        [Theory]
        [InlineData("DOOR", true)]    // named static block: its definition text is extracted
        [InlineData("*U7", false)]    // anonymous static block: never
        public void ExtractFromSelection_TakesDefinitionTextOnlyFromNamedStaticBlocks(string blockName, bool extracted)
        {
            var db = Cad.Open(_dir, "INSERT 0 10 10 " + blockName);
            Cad.AddToBlock(db, blockName, new DBText { TextString = "防火门", Position = new Point3d(0, 0, 0) });
            // The whitespace-only text yields no unit, so a single unit is expected from the
            // definition.
            Cad.AddToBlock(db, blockName, new DBText { TextString = "  " });
            var insert = Cad.Single<BlockReference>(db);

            var r = SelectionTextExtractor.ExtractFromSelection(db, new[] { insert.ObjectId });

            if (!extracted)
            {
                Assert.Empty(r.TranslationUnits);
                // When the definition text is not taken, the reference itself is counted as
                // unsupported.
                Assert.Equal(1, r.UnsupportedObjectsCount);   // the reference gave nothing
                return;
            }
            var u = Assert.Single(r.TranslationUnits);
            // The id starts with the insert handle and ":BLOCKTEXT:"; only this prefix is checked.
            Assert.StartsWith("H:" + insert.Handle + ":BLOCKTEXT:", u.UnitId);
            Assert.Equal("防火门", u.SourceText);
            Assert.Equal(TranslationUnitType.BlockNested, u.UnitType);
            Assert.Equal(SpaceType.BlockDefinition, u.Locator.SpaceType);
            Assert.Equal(insert.Handle.ToString(), u.Locator.BlockReferenceHandle);
            Assert.Equal(insert.BlockTableRecord.Handle.ToString(), u.Locator.BlockDefinitionHandle);
            Assert.Equal(new[] { blockName }, u.Locator.BlockPath);
            // Definition text shows up only as translation units, never in ExtractedItems.
            Assert.Empty(r.ExtractedItems);                 // definition units are contract-only
            Assert.Equal(0, r.UnsupportedObjectsCount);
        }
    }
}
