/*
 * Tests how ContractWritebackPlanBuilder turns translated units into numbered write-back
 * operations, each with a mode, a backup strategy and a backup record. It also tests how
 * ContractWritebackPlanValidator decides whether the plan is valid and whether it can run. Most
 * tests start from one mixed set of four units (a line, a merged paragraph, a unit kept in the
 * original, and a table cell), build the plan in replace mode or bilingual mode, and then validate
 * it against the drawing id. Fault tests change one field of a valid plan and expect the matching
 * error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;
using Xunit;

namespace Drarazo.Core.Tests
{
    public class WritebackPlanTests
    {
        /// <summary>
        /// The same id is given to the builder and to the validator; any other id sent to the
        /// validator is a mismatch.
        /// </summary>
        private const string Drawing = "DWG1";

        /// <summary>A translated line, a merged paragraph, a unit kept in the original and a table cell.</summary>
        private static List<TranslationUnit> TranslatedUnits()
        {
            var paragraph = Units.Translated("U_GRP_GRP_0001", "Rated voltage\nof the motor", "电机额定电压", "1B", TranslationUnitType.GroupedText);
            // The paragraph's own handle is 1B; merged_handles lists every entity it replaces, so
            // 1C is covered too.
            paragraph.Metadata["merged_handles"] = "1B,1C";
            // A box is set by hand because the helper would size the box from the length of the
            // two-line source text.
            paragraph.BoundingBox = new BoundingBoxData { MinX = 0, MinY = 6.5, MaxX = 30, MaxY = 12.5 };
            var kept = Units.Text("U3", "12.5", handle: "1D");
            // With KeepOriginal set, the builder makes no operation for this unit, so the four
            // units give three operations.
            kept.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
            var cell = Units.Translated("U4", "Quantity", "数量", "2A", TranslationUnitType.TableCell);
            cell.Locator.TableRow = 0;
            cell.Locator.TableColumn = 1;
            return new List<TranslationUnit>
            {
                Units.Translated("U1", "Pump station", "泵站", "1A"),
                paragraph,
                kept,
                cell,
            };
        }

        [Fact]
        public void ReplaceMode_PlanMapsEachTypeToItsModeAndValidates()
        {
            var plan = ContractWritebackPlanBuilder.BuildPlan(TranslatedUnits(), Drawing, null);

            // Operation ids are numbered in unit order and padded to six digits, and U3 has no
            // operation.
            Assert.Equal(new[] { "WB_000001", "WB_000002", "WB_000003" }, plan.Operations.Select(o => o.OperationId));
            Assert.Equal(new[] { "U1", "U_GRP_GRP_0001", "U4" }, plan.Operations.Select(o => o.UnitId));
            // Single text and table cells are written in place over a cloned backup; a grouped
            // paragraph becomes MultiToOne and moves its originals to the backup layer.
            Assert.Equal(new[] { WritebackMode.InPlace, WritebackMode.MultiToOne, WritebackMode.InPlace }, plan.Operations.Select(o => o.Mode).ToArray());
            Assert.Equal(new[] { BackupStrategy.CloneEntity, BackupStrategy.MoveToBackupLayer, BackupStrategy.CloneEntity }, plan.Operations.Select(o => o.BackupStrategy).ToArray());
            Assert.All(plan.Operations, o => Assert.Equal(Drawing, o.Target.DrawingId));
            Assert.Equal("1B,1C", plan.Operations[1].StyleProperties["merged_handles"]);
            // There is one backup record per operation, in the same order and with the same id.
            Assert.Equal(plan.Operations.Select(o => o.OperationId), plan.BackupManifest.Records.Select(r => r.OperationId));

            var v = ContractWritebackPlanValidator.Validate(plan, Drawing);
            Assert.True(v.IsValid, string.Join("; ", v.Errors));
            Assert.True(v.CanExecute);
            Assert.Equal(3, v.ExecutableOperationCount);
        }

        [Fact]
        public void BilingualMode_AppendsLinesAndSendsTableCellsToReview()
        {
            // The trailing arguments turn on bilingual mode and set the position and the offset
            // ratio. The ratio 1.5 is stored as the string "1.5" in the style properties.
            var plan = ContractWritebackPlanBuilder.BuildPlan(TranslatedUnits(), Drawing, null, true, "Above", 1.5);

            var line = plan.Operations[0];
            Assert.Equal(WritebackMode.BilingualAppend, line.Mode);
            Assert.Equal(BackupStrategy.PreserveOriginal, line.BackupStrategy);
            Assert.Equal("Above", line.StyleProperties["BilingualPosition"]);
            Assert.Equal("1.5", line.StyleProperties["BilingualOffsetRatio"]);
            Assert.Equal(WritebackMode.BilingualAppend, plan.Operations[1].Mode);
            // In bilingual mode table cells are not appended; they go to Review.
            Assert.Equal(WritebackMode.Review, plan.Operations[2].Mode);

            var v = ContractWritebackPlanValidator.Validate(plan, Drawing);
            Assert.True(v.IsValid, string.Join("; ", v.Errors));
            // A single Review operation keeps the plan valid but stops it from running, and
            // review_required is the reason given.
            Assert.False(v.CanExecute);
            Assert.Equal(1, v.ReviewOperationCount);
            Assert.Equal("review_required", v.GetExecutionBlockReason());
        }

        [Theory]
        [InlineData(false, true, WritebackMode.InPlace)]
        [InlineData(true, true, WritebackMode.Review)]   // bilingual dimensions are never appended
        [InlineData(false, false, WritebackMode.Review)] // no original label to recompose
        public void DimensionNote_IsWrittenInPlaceOnlyAsAWholeRecomposedLabel(bool bilingual, bool withOverride, WritebackMode expected)
        {
            // With the override "R5 (2 holes)", the source "2 holes" inside it is swapped for its
            // translation, giving "R5 (2 个孔)" as the whole new label.
            var dim = Units.Translated("D1", "2 holes", "2 个孔", "3A", TranslationUnitType.DimensionText);
            if (withOverride) dim.Metadata["dimension_original_override"] = "R5 (2 holes)";

            // RequiresManualReview gives the same answer as the mode the builder picks, so callers
            // can filter units before they build a plan.
            Assert.Equal(expected == WritebackMode.Review, ContractWritebackPlanBuilder.RequiresManualReview(dim, bilingual));
            // The position is null, which this call accepts.
            var op = Assert.Single(ContractWritebackPlanBuilder.BuildPlan(new[] { dim }, Drawing, null, bilingual, null, 1.0).Operations);
            Assert.Equal(expected, op.Mode);
            if (expected == WritebackMode.InPlace)
            {
                Assert.Equal("R5 (2 holes)", op.OriginalText);
                Assert.Equal("R5 (2 个孔)", op.TranslatedText);
            }
        }

        [Fact]
        public void ExcludeManualReviewUnits_RemovesAndResetsThem()
        {
            var units = TranslatedUnits();
            var cell = units[3];
            // In bilingual mode only the table cell needs review. It is taken out of the list
            // passed in, and the count of removed units is returned.
            Assert.Equal(1, ContractWritebackPlanBuilder.ExcludeManualReviewUnits(units, bilingualAppend: true));
            Assert.DoesNotContain(cell, units);
            Assert.Equal(ShouldTranslateDecision.KeepOriginal, cell.ShouldTranslate);
            // The removed unit is reset to stay in the original with an empty translation, so
            // later steps do not treat it as translated.
            Assert.Equal(string.Empty, cell.TranslatedText);
        }

        [Theory]
        [InlineData("modeStrategy", "writeback_mode_strategy_unsupported")]
        [InlineData("noTranslation", "translated_text_missing")]
        [InlineData("noBackup", "backup_record_missing")]
        [InlineData("sameTarget", "target_duplicate")]
        [InlineData("otherDrawing", "drawing_id_mismatch")]
        [InlineData("oneMergedHandle", "multi_to_one_handles_insufficient")]
        [InlineData("badMergedHandle", "merged_handles_invalid")]
        [InlineData("ontoBackupLayer", "target_layer_is_backup_layer")]
        public void Validate_ReportsPlansThatCannotBeWrittenSafely(string fault, string expectedError)
        {
            // Every case starts from the valid replace-mode plan and breaks one field, so each
            // error comes from that change alone.
            var plan = ContractWritebackPlanBuilder.BuildPlan(TranslatedUnits(), Drawing, null);
            string expectedDrawing = Drawing;
            var line = plan.Operations[0];
            var paragraph = plan.Operations[1];
            switch (fault)
            {
                // InPlace with MoveToBackupLayer is a pair that is not supported.
                case "modeStrategy": line.BackupStrategy = BackupStrategy.MoveToBackupLayer; break;
                // A translation that is only whitespace counts as missing.
                case "noTranslation": line.TranslatedText = " "; break;
                case "noBackup": plan.BackupManifest.Records.RemoveAt(0); break;
                // The handle "001c" matches the paragraph's merged handle 1C, so zero padding and
                // case do not make two targets different.
                case "sameTarget": line.Target.Handle = "001c"; break; // the paragraph already covers 1C
                case "otherDrawing": expectedDrawing = "DWG2"; break;
                // MultiToOne needs at least two merged handles; one is not enough.
                case "oneMergedHandle": paragraph.StyleProperties["merged_handles"] = "1b"; break;
                // "zz" is not a hex handle, so the list is refused even though it has two entries.
                case "badMergedHandle": paragraph.StyleProperties["merged_handles"] = "1B,zz"; break;
                // Writing onto a layer that the validator treats as the backup layer is refused.
                case "ontoBackupLayer": paragraph.StyleProperties["LayerName"] = "drarazo_orig_backup"; break;
            }

            var v = ContractWritebackPlanValidator.Validate(plan, expectedDrawing);

            Assert.False(v.IsValid);
            Assert.False(v.CanExecute);
            Assert.Contains(expectedError, v.Errors);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SharedBlockDefinitionText_IsWrittenOnceAndConflictsRefuseThePlan(bool conflicting)
        {
            // Both units point at entity 5A inside block definition 4F, so writing either one
            // changes every reference to that block.
            TranslationUnit Block(string id, string translated)
            {
                var u = Units.Translated(id, "Pump station", translated, "5A", TranslationUnitType.BlockNested);
                u.Locator.SpaceType = SpaceType.BlockDefinition;
                u.Locator.BlockDefinitionHandle = "4F";
                return u;
            }
            var units = new[] { Block("B1", "泵站"), Block("B2", conflicting ? "水泵站" : "泵站") };

            if (conflicting)
            {
                // When the two translations differ the builder throws instead of choosing one, so
                // the conflict stops the whole plan.
                Assert.Throws<InvalidOperationException>(() => ContractWritebackPlanBuilder.BuildPlan(units, Drawing, null));
                return;
            }
            // When the translations are the same, the two units become one BlockDefinition
            // operation.
            var op = Assert.Single(ContractWritebackPlanBuilder.BuildPlan(units, Drawing, null).Operations);
            Assert.Equal(WritebackMode.BlockDefinition, op.Mode);
        }
    }
}
