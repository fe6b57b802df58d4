/*
 * Tests how RapidOCR JSON replies become graded recognition results, and how those results, with
 * the user's choices, become a validated Tianzheng write-back plan. RapidOcrTests builds replies
 * from fragment JSON and checks parsing of single crops and of crops that hold several rows.
 * TianzhengPlanTests builds items with one shared shape and checks three steps: confirming enabled
 * items into a plan, validating that plan against a drawing id, and applying recognition results
 * to items. Each test makes its own objects, so there is no shared state and no needed call order.
 */
using System.Collections.Generic;
using System.Linq;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;
using Xunit;

namespace Drarazo.Core.Tests
{
    /// <summary>
    /// Covers RapidOcrProtocolParser: Parse for one group, and ParseMultiRow for one image cut into
    /// row bands.
    /// </summary>
    public class RapidOcrTests
    {
        /// <summary>
        /// One fragment is a box given by four corner points, 40 units wide from x and spanning
        /// yTop to yBottom, plus a score and a text. The score uses the invariant culture, so 0.999
        /// is written with a dot on any locale.
        /// </summary>
        private static string Fragment(string text, double score, double x, double yTop = 0, double yBottom = 20)
            => "{\"box\":[[" + x + "," + yTop + "],[" + (x + 40) + "," + yTop + "],[" + (x + 40) + "," + yBottom + "],[" + x + "," + yBottom + "]],"
               + "\"score\":" + score.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"text\":\"" + text + "\"}";

        /// <summary>
        /// With scores 0.999 and 0.998 the result is auto-accepted, but with 0.999 and 0.99 it goes
        /// to review, because the grade comes from the lowest fragment score.
        /// </summary>
        [Theory]
        [InlineData(0.999, 0.998, TianzhengRecognitionStatus.AutoAccept)]
        [InlineData(0.999, 0.99, TianzhengRecognitionStatus.Review)] // the weakest fragment decides
        public void Parse_JoinsFragmentsLeftToRight_AndGradesByTheLowestScore(double rightScore, double leftScore, TianzhengRecognitionStatus expected)
        {
            // Listed right fragment first; "1," + "200" joins to "1,200", normalized to "1200".
            string json = "{\"code\":100,\"data\":[" + Fragment("200", rightScore, 50) + "," + Fragment("1,", leftScore, 0) + "]}";
            // The padded group id " G1 " comes back trimmed as "G1".
            var r = RapidOcrProtocolParser.Parse(" G1 ", json);
            Assert.Equal("G1", r.GroupId);
            Assert.Equal("1200", r.Text);
            // Confidence is the lowest fragment score, which is the left score in both rows.
            Assert.Equal(leftScore, r.Confidence);
            Assert.Equal(expected, r.Status);
        }

        /// <summary>
        /// The rows cover broken JSON, a code other than 100, data that is an object and not an
        /// array, an empty array, a score above 1, a fragment with a negative score and empty text,
        /// and a reply whose only text is empty.
        /// </summary>
        [Theory]
        [InlineData("{not json")]
        [InlineData("{\"code\":101,\"data\":[{\"score\":0.999,\"text\":\"门\"}]}")]
        [InlineData("{\"code\":100,\"data\":{\"score\":0.999,\"text\":\"门\"}}")]
        [InlineData("{\"code\":100,\"data\":[]}")]
        [InlineData("{\"code\":100,\"data\":[{\"score\":1.5,\"text\":\"门\"}]}")]
        [InlineData("{\"code\":100,\"data\":[{\"score\":0.999,\"text\":\"门\"},{\"score\":-0.1,\"text\":\"\"}]}")]
        [InlineData("{\"code\":100,\"data\":[{\"score\":0.999,\"text\":\"\"}]}")]
        public void Parse_RejectsAnythingButAWellFormedReply(string json)
        {
            // Each of these cases gives the same result: Reject, empty text and no confidence,
            // with no partial text kept.
            var r = RapidOcrProtocolParser.Parse("G1", json);
            Assert.Equal(TianzhengRecognitionStatus.Reject, r.Status);
            Assert.Equal(string.Empty, r.Text);
            Assert.Null(r.Confidence);
        }

        [Fact]
        public void ParseMultiRow_AttributesFragmentsByRow_AndDropsRowsTouchedByAClippedFragment()
        {
            // Each band has an id, its row range and its crop range: A owns 0 to 40 but is cropped
            // to 0 to 38, and B owns 40 to 80 but is cropped to 42 to 80.
            var bands = new[] { new RapidOcrRowBand("A", 0, 40, 0, 38), new RapidOcrRowBand("B", 40, 80, 42, 80) };

            // Fragment centres at 15 and 55 fall in A and in B, and neither box leaves its own
            // band.
            var clean = RapidOcrProtocolParser.ParseMultiRow(bands,
                "{\"code\":100,\"data\":[" + Fragment("门", 0.999, 0, 5, 25) + "," + Fragment("窗", 0.99, 0, 45, 65) + "]}");
            Assert.True(clean.Success);
            // The lookup with "a" finds row "A", so result keys ignore case.
            Assert.Equal("门", clean.Results["a"].Text);
            Assert.Equal(TianzhengRecognitionStatus.AutoAccept, clean.Results["A"].Status);
            // Row B's only fragment scores 0.99, which is below auto-accept, so it lands in
            // Review.
            Assert.Equal(TianzhengRecognitionStatus.Review, clean.Results["B"].Status);

            // Centre 40 belongs to B, but the fragment reaches 8 units into A's crop.
            var clipped = RapidOcrProtocolParser.ParseMultiRow(bands,
                "{\"code\":100,\"data\":[" + Fragment("门", 0.999, 0, 5, 25) + "," + Fragment("窗", 0.999, 0, 30, 50) + "]}");
            // A clipped fragment does not make the parse fail: the parse still succeeds, both rows
            // it touches are reported as unsafe, and no result is kept for them.
            Assert.True(clipped.Success);
            Assert.Empty(clipped.Results);
            Assert.Equal(new[] { "A", "B" }, clipped.UnsafeRowIds.OrderBy(x => x));

            // A missing score differs from a clipped box: it fails the whole reply with the reason
            // missing_score, not just one row.
            var noScore = RapidOcrProtocolParser.ParseMultiRow(bands, "{\"code\":100,\"data\":[{\"text\":\"门\",\"box\":[[0,5],[9,5],[9,25],[0,25]]}]}");
            Assert.False(noScore.Success);
            Assert.Equal("missing_score", noScore.FailureReason);
        }
    }

    public class TianzhengPlanTests
    {
        /// <summary>
        /// By default the item is enabled for confirmation: confidence 0.999, a non-zero size and
        /// two hex stroke handles.
        /// </summary>
        private static TianzhengWritebackItem Item(string id, string text = "门窗表", double? confidence = 0.999) => new TianzhengWritebackItem
        {
            CandidateId = id,
            ConfirmedText = text,
            Confidence = confidence,
            CenterX = 10,
            CenterY = 20,
            Width = 12,
            Height = 3,
            StrokeHandles = new List<string> { "2F", "30" },
        };

        [Fact]
        public void TryConfirm_KeepsTheEnabledItemsWithTheirTrimmedTexts()
        {
            var plan = new TianzhengWritebackPlan { DrawingId = "DWG1" };
            var items = new List<TianzhengWritebackItem> { Item("A"), Item("B"), Item("C") };

            // The flags and texts are matched to the items by index. Item C's null text becomes
            // empty, and the whitespace-only backup layer name falls back to the default.
            bool ok = TianzhengConfirmedPlanBuilder.TryConfirm(plan, items, new[] { true, false, true }, new[] { " 门窗表 ", "x", null }, "  ",
                TianzhengBackupMode.MoveToBackupLayer, out string error);

            Assert.True(ok, error);
            Assert.Equal(new[] { "A", "C" }, plan.Items.Select(i => i.CandidateId));
            Assert.Equal("门窗表", plan.Items[0].ConfirmedText);
            Assert.Equal(string.Empty, plan.Items[1].ConfirmedText); // left out at write-back with a warning
            Assert.Equal("DRARAZO_TZ_BACKUP", plan.BackupLayerName);
            // The one warning is for item C's empty text; an empty item alone does not make the
            // plan invalid.
            Assert.Single(TianzhengWritebackValidator.Validate(plan, "DWG1").Warnings);
        }

        [Fact]
        public void TryConfirm_WithNothingEnabled_Fails()
        {
            var plan = new TianzhengWritebackPlan { DrawingId = "DWG1" };
            // Disabling every item makes the step fail and report an error, and no empty plan is
            // built.
            Assert.False(TianzhengConfirmedPlanBuilder.TryConfirm(plan, new[] { Item("A") }, new[] { false }, new[] { "门" }, null,
                TianzhengBackupMode.MoveToBackupLayer, out string error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Theory]
        [InlineData("valid", true)]
        [InlineData("lowConfidence", true)] // a warning only: written in red
        [InlineData("badHandle", false)]
        [InlineData("duplicateId", false)]
        [InlineData("nanCentre", false)]
        [InlineData("zeroWidth", false)]
        [InlineData("confidenceAboveOne", false)]
        [InlineData("otherDrawing", false)]
        [InlineData("allBlank", false)]
        public void Validate_FailsClosedOnAnythingUnsafe(string scenario, bool expectedValid)
        {
            // The plan id "DWG1" is checked against "dwg1", so the valid case shows that drawing
            // ids are compared without regard to case.
            var plan = new TianzhengWritebackPlan { DrawingId = "DWG1", Items = { Item("a1"), Item("b1") } };
            string drawing = "dwg1";
            var first = plan.Items[0];
            switch (scenario)
            {
                case "lowConfidence": first.Confidence = 0.5; break;
                // A handle with a "0x" prefix is refused.
                case "badHandle": first.StrokeHandles.Add("0x1A"); break;
                // The duplicate check ignores case, so "A1" clashes with "a1".
                case "duplicateId": plan.Items[1].CandidateId = "A1"; break;
                case "nanCentre": first.CenterY = double.NaN; break;
                case "zeroWidth": first.Width = 0; break;
                case "confidenceAboveOne": first.Confidence = 1.5; break;
                case "otherDrawing": drawing = "DWG2"; break;
                // Blanking every item fails the plan, even though a single blank item is only a
                // warning.
                case "allBlank": first.ConfirmedText = " "; plan.Items[1].ConfirmedText = ""; break;
            }

            var v = TianzhengWritebackValidator.Validate(plan, drawing);

            Assert.Equal(expectedValid, v.IsValid);
            Assert.Equal(v.IsValid, v.CanExecute);
            // Only the low-confidence case leaves exactly one warning.
            Assert.Equal(scenario == "lowConfidence", v.Warnings.Count == 1);
        }

        [Fact]
        public void RecognitionResults_AreAppliedWithTheStricterStatus()
        {
            // Item C starts with the text "old", so the test can see the text cleared when C's
            // result is rejected.
            var items = new List<TianzhengWritebackItem> { Item("A", ""), Item("B", ""), Item("C", "old") };
            // Result "a" has no status and gets one from its 0.999 score. B claims AutoAccept at
            // 0.99 and is lowered to Review. C's text is blank, which forces Reject.
            var results = new[]
            {
                new TianzhengRecognitionResult { GroupId = "a", Text = " 门 ", Confidence = 0.999, Engine = "RapidOCR-json" },
                new TianzhengRecognitionResult { GroupId = "B", Text = "窗", Confidence = 0.99, Status = TianzhengRecognitionStatus.AutoAccept },
                new TianzhengRecognitionResult { GroupId = "C", Text = " ", Confidence = 0.999 },
            };

            Assert.True(TianzhengRecognitionApplier.TryApply(items, results, out int applied, out _));
            // The count is 3: a rejected result still counts as applied, because it overwrites the
            // item's text and status.
            Assert.Equal(3, applied);
            Assert.Equal(TianzhengRecognitionStatus.AutoAccept, items[0].RecognitionStatus);
            Assert.Equal("门", items[0].ConfirmedText);
            Assert.Equal(TianzhengRecognitionStatus.Review, items[1].RecognitionStatus);
            // Review items start out unselected.
            Assert.False(TianzhengRecognitionApplier.DefaultSelected(items[1].RecognitionStatus));
            Assert.Equal(TianzhengRecognitionStatus.Reject, items[2].RecognitionStatus);
            Assert.Equal(string.Empty, items[2].ConfirmedText);
        }

        [Fact]
        public void RecognitionResults_WithDuplicateIds_ChangeNothing()
        {
            var items = new List<TianzhengWritebackItem> { Item("A", "old") };
            // " a" and "A" name the same group once trimmed and compared without case.
            var results = new[]
            {
                new TianzhengRecognitionResult { GroupId = "A", Text = "门", Confidence = 0.999 },
                new TianzhengRecognitionResult { GroupId = " a", Text = "窗", Confidence = 0.999 },
            };
            Assert.False(TianzhengRecognitionApplier.TryApply(items, results, out _, out string error));
            Assert.False(string.IsNullOrEmpty(error));
            // The apply step is all-or-nothing: after the error the item keeps its old text and
            // has no status.
            Assert.Equal("old", items[0].ConfirmedText);
            Assert.Null(items[0].RecognitionStatus);
        }
    }
}
