using System;
using System.Collections.Generic;
using System.Linq;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing;
using Drarazo.GstarCAD.Legacy.Tianzheng;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    /// <summary>Contract and Tianzheng writeback into drawings held in the stand-in.</summary>
    public class WritebackTests : IDisposable
    {
        const string BackupLayer = "DRARAZO_ORIG_BACKUP";
        readonly TempDir _dir = new TempDir();
        public void Dispose() => _dir.Dispose();

        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["水泵房"] = "Pump room", ["总说明"] = "General notes", ["设备"] = "Equipment", ["数量"] = "Quantity", ["图名"] = "Drawing title",
        };

        /// <summary>Units extracted from the whole model space, each given its English translation.</summary>
        static List<TranslationUnit> Translated(Database db)
        {
            // Every entity in model space is selected, so each unit the extractor yields must have
            // a key in English, or the lookup throws.
            var ids = Cad.ModelSpace(db).Select(e => e.ObjectId).ToArray();
            var units = SelectionTextExtractor.ExtractFromSelection(db, ids).TranslationUnits;
            foreach (var u in units)
            {
                // Forced to Translate, so no unit is filtered out by its own decision.
                u.ShouldTranslate = ShouldTranslateDecision.Translate;
                u.TranslatedText = English[u.SourceText];
            }
            return units;
        }

        static string[] Texts(Database db, string layer) => Cad.ModelSpace(db).OfType<DBText>()
            .Where(t => string.Equals(t.Layer, layer, StringComparison.OrdinalIgnoreCase)).Select(t => t.TextString).ToArray();

        static AttributeReference Attribute(Database db)
        {
            // Table derives from BlockReference, so it is excluded to find the single INSERT.
            var insert = Cad.ModelSpace(db).OfType<BlockReference>().Single(e => !(e is Table));
            return (AttributeReference)Cad.Get(db, insert.AttributeCollection.First().Handle.ToString());
        }

        static string[] AttributeBackup(Database db, AttributeReference attribute)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dictionary = (DBDictionary)tr.GetObject(attribute.ExtensionDictionary, OpenMode.ForRead);
                // Record values, in order: first original text, tag, owner block handle, last text
                // written.
                var record = (Xrecord)tr.GetObject(dictionary.GetAt("DRARAZO_ATTRIBUTE_BACKUP_V1"), OpenMode.ForRead);
                return record.Data.AsArray().Select(v => (string)v.Value).ToArray();
            }
        }

        // ---- ContractWritebackExecutor ----

        [Fact]
        public void Execute_ReplacesTextInPlace_AndKeepsEachOriginalRecoverable()
        {
            var db = Cad.Open(_dir,
                "TEXT NOTES 0 20 2.5 水泵房",
                "MTEXT 0 40 20 3.5 总说明",
                "TABLE 0 100 0 2 2",
                "CELL 0 0 设备",
                "CELL 1 1 数量",
                "INSERT 0 200 0 TITLE",
                "ATTRIB 0 200 0 2.5 NAME 图名");
            var text = Cad.Single<DBText>(db);
            var table = Cad.Single<Table>(db);
            var attribute = Attribute(db);
            var units = Translated(db);
            var plan = ContractWritebackPlanBuilder.BuildPlan(units, CadDrawingIdentity.ResolveDrawingId(db));

            var result = ContractWritebackExecutor.Execute(db, plan);

            Assert.True(result.Success, result.ErrorMessage + string.Join("; ", result.ValidationErrors));
            // Five applied: text, mtext, two table cells, and the attribute.
            Assert.Equal(5, result.AppliedCount);
            Assert.Equal(units.Select(u => u.UnitId), result.AppliedUnitIds);
            // Backups are counted per entity, not per unit, so the two cells share one table
            // clone.
            Assert.Equal(4, result.BackedUpCount);   // text, mtext, one clone for the whole table, the attribute record

            // Replaced in place: same entities, same anchors.
            Assert.Equal("Pump room", text.TextString);
            Assert.Equal(new Point3d(0, 20, 0), text.Position);
            Assert.Equal("NOTES", text.Layer);
            Assert.Equal("General notes", Cad.ModelSpace(db).OfType<MText>().Single(m => m.Layer == "0").Contents);
            Assert.Equal(("Equipment", "Quantity"), (table.Cells[0, 0].TextString, table.Cells[1, 1].TextString));
            Assert.Equal("Drawing title", attribute.TextString);

            // Originals: clones on the backup layer, which ends locked and off.
            Assert.Equal(new[] { "水泵房" }, Texts(db, BackupLayer));
            Assert.Equal("总说明", Cad.ModelSpace(db).OfType<MText>().Single(m => m.Layer == BackupLayer).Contents);
            var tableBackup = Cad.ModelSpace(db).OfType<Table>().Single(t => t.Layer == BackupLayer);
            Assert.Equal(("设备", "数量"), (tableBackup.Cells[0, 0].TextString, tableBackup.Cells[1, 1].TextString));
            var layer = Cad.Layer(db, BackupLayer);
            // The contract backup layer ends locked, off and not plottable, so its clones are
            // neither edited, shown nor printed.
            Assert.True(layer.IsLocked && layer.IsOff && !layer.IsPlottable);
            // Finds the manifest record for the text's operation and checks that its locator
            // points at the clone on the backup layer.
            var textRecord = plan.BackupManifest.Records.Single(r => r.OperationId == plan.Operations.Single(o => o.Target.Handle == text.Handle.ToString()).OperationId);
            Assert.Equal(Cad.ModelSpace(db).OfType<DBText>().Single(t => t.Layer == BackupLayer).Handle.ToString(), textRecord.BackupLocator.Handle);
            Assert.Equal(new[] { "图名", "NAME", attribute.OwnerId.Handle.ToString(), "Drawing title" }, AttributeBackup(db, attribute));
        }

        [Fact]
        public void AttributeBackup_RestoresTheFirstOriginalOnlyWhileTheLastWrittenTextStands()
        {
            var db = Cad.Open(_dir, "INSERT 0 0 0 TITLE", "ATTRIB 0 0 0 2.5 NAME A");
            var attribute = Attribute(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ContractWritebackExecutor.BackupSingleLineAttribute(tr, attribute, "A", "B");
                ContractWritebackExecutor.WriteAttributeText(attribute, "B");
                // A second backup on the same attribute keeps the first original "A" and moves
                // only the last written text on to "C".
                ContractWritebackExecutor.BackupSingleLineAttribute(tr, attribute, "B", "C");
                ContractWritebackExecutor.WriteAttributeText(attribute, "C");
                Assert.Equal(new[] { "A", "NAME", attribute.OwnerId.Handle.ToString(), "C" }, AttributeBackup(db, attribute));

                // Edited by hand since: the record no longer describes the text, so neither a new
                // backup over it nor a restore from it is allowed.
                ContractWritebackExecutor.WriteAttributeText(attribute, "edited by hand");
                Assert.Throws<InvalidOperationException>(() => ContractWritebackExecutor.BackupSingleLineAttribute(tr, attribute, "edited by hand", "D"));
                Assert.False(ContractWritebackExecutor.RestoreSingleLineAttribute(tr, attribute));
                Assert.Equal("edited by hand", attribute.TextString);

                ContractWritebackExecutor.WriteAttributeText(attribute, "C");
                // Restore succeeds only while the attribute still reads the last written text "C".
                Assert.True(ContractWritebackExecutor.RestoreSingleLineAttribute(tr, attribute));
                Assert.Equal("A", attribute.TextString);
                // A successful restore consumes the record, so a second restore finds nothing.
                Assert.False(ContractWritebackExecutor.RestoreSingleLineAttribute(tr, attribute));
                tr.Commit();
            }
        }

        [Theory]
        [InlineData("planForAnotherDrawing")]
        [InlineData("drawingWithoutIdentity")]
        public void Execute_RefusesAPlanItCannotTieToThisDrawing(string scenario)
        {
            Database db;
            if (scenario == "drawingWithoutIdentity")
            {
                // A database that was never saved has no file name, and its fingerprint is
                // emptied, leaving nothing to identify the drawing.
                db = new Database(false, true);   // never saved: no file name
                Cad.SetFingerprint(db, "");
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(new DBText { TextString = "水泵房", Position = new Point3d(0, 20, 0) });
                    tr.Commit();
                }
            }
            else db = Cad.Open(_dir, "TEXT NOTES 0 20 2.5 水泵房");
            // A separate file with identical content still resolves to a different drawing id.
            string otherDrawing = CadDrawingIdentity.ResolveDrawingId(Cad.Open(_dir, "TEXT NOTES 0 20 2.5 水泵房"));
            var plan = ContractWritebackPlanBuilder.BuildPlan(Translated(db), otherDrawing);

            var result = ContractWritebackExecutor.Execute(db, plan);

            Assert.False(result.Success);
            Assert.Equal(0, result.AppliedCount);
            if (scenario == "planForAnotherDrawing") Assert.Contains("drawing_id_mismatch", result.ValidationErrors);
            else Assert.Contains("无法可靠识别当前图纸唯一身份标识", result.ErrorMessage);
            // A refused plan changes nothing and creates no backup layer.
            Assert.Equal("水泵房", Cad.Single<DBText>(db).TextString);
            Assert.Null(Cad.Layer(db, BackupLayer));
        }

        [Fact]
        public void Execute_BilingualAppend_AddsTheTranslationBelowAndKeepsTheOriginal()
        {
            var db = Cad.Open(_dir, "TEXT NOTES 0 20 2.5 水泵房");
            // Bilingual append below the original, with a gap ratio of 1.0.
            var plan = ContractWritebackPlanBuilder.BuildPlan(Translated(db), CadDrawingIdentity.ResolveDrawingId(db), null, true, "Below", 1.0);

            var result = ContractWritebackExecutor.Execute(db, plan);

            Assert.True(result.Success, result.ErrorMessage + string.Join("; ", result.ValidationErrors));
            // The original stays in place, so nothing is backed up.
            Assert.Equal((1, 0), (result.AppliedCount, result.BackedUpCount));
            Assert.Equal(new[] { "水泵房" }, Texts(db, "NOTES"));
            var added = Cad.Single<DBText>(db, t => t.Layer == "DRARAZO_TRANS");
            Assert.Equal("Pump room", added.TextString);
            Assert.Equal(2.5, added.Height);
            // One gap below the baseline: height × (1 + 0.35 × ratio) = 3.375.
            Assert.Equal(0, added.Position.X, 9);
            // 20 − 3.375 = 16.625.
            Assert.Equal(20 - 3.375, added.Position.Y, 9);
            Assert.Null(Cad.Layer(db, BackupLayer));
        }

        [Fact]
        public void Execute_SkipsAnOperationWhoseLayerWasLockedSinceThePlanWasBuilt()
        {
            var db = Cad.Open(_dir, "TEXT NOTES 0 20 2.5 水泵房", "TEXT 0 0 10 2.5 总说明");
            var plan = ContractWritebackPlanBuilder.BuildPlan(Translated(db), CadDrawingIdentity.ResolveDrawingId(db));
            // The layer is locked after the plan is built, so the lock is caught only by the
            // executor's check at run time.
            Cad.Layer(db, "NOTES").IsLocked = true;

            var result = ContractWritebackExecutor.Execute(db, plan);

            Assert.True(result.Success, result.ErrorMessage);
            // The locked text is skipped while the other text is still applied and backed up. A
            // skip is a warning, not a failure.
            Assert.Equal((1, 1, 1), (result.AppliedCount, result.SkippedCount, result.BackedUpCount));
            Assert.Contains(result.ValidationWarnings, w => w.Contains("[NOTES] 已锁定"));
            Assert.Equal(new[] { "水泵房" }, Texts(db, "NOTES"));
            Assert.Equal(new[] { "General notes" }, Texts(db, "0"));
            Assert.Equal(new[] { "总说明" }, Texts(db, BackupLayer));   // no backup made for the skipped text
        }

        // ---- TianzhengWritebackExecutor ----

        static TianzhengWritebackItem Item(string id, string text, double centerX, params Entity[] strokes) => new TianzhengWritebackItem
        {
            CandidateId = id, ConfirmedText = text, CenterX = centerX, CenterY = 5, Width = 4, Height = 10, SourceLayer = "TZ",
            StrokeHandles = strokes.Select(s => s.Handle.ToString()).ToList(),
        };

        [Fact]
        public void Tianzheng_Execute_CreatesNativeTextAndMovesItsStrokesToTheHiddenBackupLayer()
        {
            var db = Cad.Open(_dir, "LINE TZ 0 0 0 10", "LINE TZ 2 0 2 10", "LINE TZ 20 0 20 10", "LINE TZ 40 0 40 10");
            var lines = Cad.ModelSpace(db).OfType<Line>().ToArray();
            // Item C asks for an MText; the other items keep the default text type.
            var window = Item("C", "窗", 20, lines[2]);
            window.EntityType = TianzhengTargetEntityType.MText;
            var plan = new TianzhengWritebackPlan
            {
                DrawingId = CadDrawingIdentity.ResolveDrawingId(db),
                Items = { Item("A", "门", 1, lines[0], lines[1]), Item("B", "  ", 40, lines[3]), window },
            };

            var result = TianzhengWritebackExecutor.Execute(db, plan);

            Assert.True(result.Success, result.ErrorMessage + string.Join("; ", result.ValidationErrors));
            // Three strokes are backed up: two from A and one from C.
            Assert.Equal((2, 1, 3), (result.AppliedCount, result.SkippedCount, result.BackedUpStrokeCount));
            Assert.Equal(new[] { "DRARAZO_TZ_BACKUP", "DRARAZO_TZ_BACKUP", "DRARAZO_TZ_BACKUP", "TZ" }, lines.Select(l => l.Layer));
            var created = result.CreatedEntityHandles.Select(h => (Entity)Cad.Get(db, h)).ToArray();
            Assert.Equal("门", Assert.IsType<DBText>(created[0]).TextString);
            Assert.Equal("窗", Assert.IsType<MText>(created[1]).Contents);
            Assert.All(created, e => Assert.Equal("TZ", e.Layer));
            // The MText is anchored at the item's center (20, 5).
            Assert.Equal(new Point3d(20, 5, 0), ((MText)created[1]).Location);
            var layer = Cad.Layer(db, "DRARAZO_TZ_BACKUP");
            // Unlike the contract backup layer, this one is left unlocked; it is only off and not
            // plottable.
            Assert.True(layer.IsOff && !layer.IsPlottable && !layer.IsLocked);
        }

        [Fact]
        public void Tianzheng_ExtractPaths_SamplesTheArcOfABulgedPolylineStroke()
        {
            var db = Cad.Open(_dir, "LAYER TZ");
            var stroke = new Polyline { Layer = "TZ" };
            // Bulge = tan(angle / 4); tan(π/8) gives a 90° arc from (10, 0) to (0, 10) with radius
            // 10.
            stroke.AddVertexAt(0, new Point2d(10, 0), Math.Tan(Math.PI / 8), 0, 0);   // a quarter circle about the origin
            stroke.AddVertexAt(1, new Point2d(0, 10), 0, 0, 0);
            stroke.AddVertexAt(2, new Point2d(0, 14), 0, 0, 0);
            Cad.AddToBlock(db, BlockTableRecord.ModelSpace, stroke);

            var path = Assert.Single(TianzhengStrokeRasterizer.ExtractPaths(db, new[] { stroke.Handle.ToString() }));

            // Sampled along the arc, not drawn as its chord: every point but the last lies on it.
            Assert.True(path.Points.Count > 3);
            // Every point before the straight segment to (0, 14) lies at radius 10 within 1e-6.
            Assert.All(path.Points.Take(path.Points.Count - 1), p => Assert.Equal(10, Math.Sqrt(p.X * p.X + p.Y * p.Y), 6));
            Assert.Equal(new Point2d(0, 14), path.Points.Last());
        }

        [Theory]
        [InlineData("missingStroke")]
        [InlineData("lockedStroke")]
        public void Tianzheng_Execute_OneBadItemRollsBackTheWholeRun(string fault)
        {
            // TZLOCK is locked, so the bad item's stroke cannot be moved off it.
            var db = Cad.Open(_dir, "LAYER TZLOCK locked", "LINE TZ 0 0 0 10", "LINE TZLOCK 20 0 20 10");
            var lines = Cad.ModelSpace(db).OfType<Line>().ToArray();
            var bad = Item("C", "窗", 20, lines[1]);
            // FFFFF is a handle no entity in this drawing has.
            if (fault == "missingStroke") bad.StrokeHandles = new List<string> { "FFFFF" };
            var plan = new TianzhengWritebackPlan { DrawingId = CadDrawingIdentity.ResolveDrawingId(db), Items = { Item("A", "门", 1, lines[0]), bad } };

            var result = TianzhengWritebackExecutor.Execute(db, plan);

            Assert.False(result.Success);
            Assert.StartsWith("写回已整体回滚", result.ErrorMessage);
            // The counts report the rolled-back state, not the first item's partial progress.
            Assert.Equal((0, 0, 0), (result.AppliedCount, result.BackedUpStrokeCount, result.SkippedCount));
            Assert.Empty(result.CreatedEntityHandles);
            Assert.Empty(Cad.ModelSpace(db).OfType<DBText>());      // the first item's text was undone
            Assert.Null(Cad.Layer(db, "DRARAZO_TZ_BACKUP"));
            Assert.Equal("TZ", lines[0].Layer);                     // the first item's stroke is back on its own layer
            Assert.Equal("TZLOCK", lines[1].Layer);
        }

        [Theory]
        [InlineData(null, "low", "")]               // no suggestion: empty whatever the risk
        [InlineData("门", "LOW", "[风险:低] 门")]
        [InlineData("门", "medium", "[风险:中] 门")]
        [InlineData("门", null, "[风险:高] 门")]     // unknown or missing risk counts as high
        [InlineData("门", "minimal", "[风险:高] 门")]
        public void DialogItem_ModelSuggestionDisplay_LabelsTheRisk(string suggestion, string risk, string expected)
        {
            // Risk matching ignores case; a missing or unrecognised risk is shown as high, and a
            // missing suggestion shows nothing.
            Assert.Equal(expected, new TianzhengDialogItemModel { ModelSuggestion = suggestion, ModelRisk = risk }.ModelSuggestionDisplay);
        }
    }
}
