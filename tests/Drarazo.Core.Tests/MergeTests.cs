/*
 * Tests the text merge in two stages. JoinRowWords gathers words on one row into a single grouped
 * unit. BuildGraph and ClusterUnits then join stacked lines into paragraph groups. Every unit
 * comes from Units.Text at height 2.5, half a height wide per character, so each gap and spacing
 * is an exact number. The scenarios change one fact at a time (position, rotation, text, layer, a
 * ruling line or a third unit) and check the one reason on the U1 to U2 edge, the groups, and the
 * units that come out.
 */
using System.Collections.Generic;
using System.Linq;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;
using Xunit;

namespace Drarazo.Core.Tests
{
    /// <summary>Runs the merge the way the plug-in does: JoinRowWords, BuildGraph, ClusterUnits on one options object.</summary>
    public class MergeTests
    {
        /// <summary>
        /// The graph is handed back through the out parameter, so tests can check edges and groups
        /// as well as the merged units.
        /// </summary>
        private static List<TranslationUnit> Merge(List<TranslationUnit> units, ContractMergeOptions options, out MergeGraph graph)
        {
            // BuildGraph and ClusterUnits receive the joined list, not the input, so a row joined
            // here can take part in a paragraph.
            var joined = ContractMergeGraphBuilder.JoinRowWords(units, options);
            graph = ContractMergeGraphBuilder.BuildGraph(joined, options);
            return ContractMergeGraphBuilder.ClusterUnits(joined, graph);
        }

        // Height 2.5: the lower baseline 3.5 below lies inside the allowed spacing (0.25 to 8).
        [Theory]
        [InlineData("aligned", "paragraph_aligned_continuation", true)]
        [InlineData("indented", "indented_continuation", true)]
        [InlineData("turned", "paragraph_aligned_continuation", true)] // both lines turned 30°, boxes on the world axes
        [InlineData("leftShifted", "ambiguous_horizontal_proximity", false)] // NeedContext is not merged locally
        [InlineData("farLeft", "horizontal_alignment_exceeded", false)]
        [InlineData("ruledOff", "ruling_line_between_rows", false)]
        [InlineData("listItem", "list_item_enumerator_detected", false)]
        [InlineData("tableRow", "table_row_sibling_detected", false)]
        [InlineData("rotated", "angle_tolerance_exceeded", false)]
        [InlineData("tooFar", "line_spacing_out_of_range", false)]
        public void TwoStackedLines_MergeOnlyWhenNothingSeparatesThem(string scenario, string expectedReason, bool merged)
        {
            // The boxes span 10 to 12.5 and 6.5 to 9, so one unit of empty space lies between the
            // lines.
            var upper = Units.Text("U1", "The pump shall be installed", 0, 10, handle: "A1");
            var lower = Units.Text("U2", "on a concrete base", 0, 6.5, handle: "A2");
            var units = new List<TranslationUnit> { upper, lower };
            var options = new ContractMergeOptions();
            switch (scenario)
            {
                case "indented": lower.Transform.PositionX = 5; break;
                // The lower line starts 5 left of the upper line's start here, and 10 left in the
                // next case; the first is reported as ambiguous, the second as exceeded.
                case "leftShifted": lower.Transform.PositionX = -5; break;
                case "farLeft": lower.Transform.PositionX = -10; break;
                // y 8.25 is midway between the baselines 10 and 6.5, and x -5 to 60 covers both
                // lines, which end at 33.75 and 22.5.
                case "ruledOff": options.RulingLines = new List<RulingLine> { new RulingLine(-5, 8.25, 60, 8.25) }; break;
                case "listItem": lower.SourceText = "2. Check the valves"; break;
                // U3 sits on the upper row but starts 16.25 right of that line's end at 33.75, so
                // it stays a separate unit beside U1.
                case "tableRow": units.Add(Units.Text("U3", "Quantity total", 50, 10, handle: "A3")); break;
                case "rotated": lower.Transform.RotationDeg = 5; break;
                // The baseline spacing becomes 10 - 1.5 = 8.5, just above the allowed 8.
                case "tooFar": lower.Transform.PositionY = 1.5; break;
                case "turned": Turn(upper, 30); Turn(lower, 30); break;
            }

            var result = Merge(units, options, out var graph);

            // Single demands exactly one U1 to U2 edge, and the next assertion demands exactly one
            // decision on its trace.
            var edge = graph.Edges.Single(e => e.FromUnitId == "U1" && e.ToUnitId == "U2");
            Assert.Equal(expectedReason, edge.Trace.Decisions.Single().Reason);
            if (merged)
            {
                Assert.Equal(ShouldMergeDecision.Merge, edge.Decision);
                var group = Assert.Single(result, u => u.UnitType == TranslationUnitType.GroupedText);
                // The lines are joined upper first with a newline, and the handles come from each
                // locator in the same order.
                Assert.Equal(upper.SourceText + "\n" + lower.SourceText, group.SourceText);
                Assert.Equal("A1,A2", group.Metadata["merged_handles"]);
                Assert.Equal(2.5, group.TextHeight, 6);
                // In every merging scenario the list holds just the two lines, so one unit
                // remains.
                Assert.Equal(units.Count - 1, result.Count);
            }
            else
            {
                // When the lines are not merged, nothing is grouped, and every input comes out as
                // its own unit, U3 included in the table case.
                Assert.NotEqual(ShouldMergeDecision.Merge, edge.Decision);
                Assert.Empty(graph.Groups);
                Assert.Equal(units.Count, result.Count);
                Assert.DoesNotContain(result, u => u.UnitType == TranslationUnitType.GroupedText);
            }
        }

        /// <summary>
        /// The geometry matches the aligned case and only the layer differs; no edge is made at
        /// all, not even a rejected one.
        /// </summary>
        [Fact]
        public void LinesOnDifferentLayers_AreNeverPaired()
        {
            var units = new List<TranslationUnit>
            {
                Units.Text("U1", "The pump shall be installed", 0, 10),
                Units.Text("U2", "on a concrete base", 0, 6.5, layer: "NOTES"),
            };
            var result = Merge(units, new ContractMergeOptions(), out var graph);
            Assert.Empty(graph.Edges);
            Assert.Equal(2, result.Count);
        }

        [Theory]
        [InlineData("plain", true)]
        [InlineData("columnLine", false)]  // a vertical table line between the words
        [InlineData("shortCode", false)]   // "A1" is a code, not a word of the sentence
        [InlineData("wideGap", false)]     // more than two text heights apart
        [InlineData("turned", true)]       // the same row turned 30° about the origin, boxes on the world axes
        public void WordsOfOneRow_JoinIntoOneUnit(string scenario, bool joined)
        {
            // "Rated" ends at 6.25 (5 chars x 0.5 x 2.5); the next word starts 1.75 later.
            var left = Units.Text("W1", "Rated", 0, 10, handle: "H1");
            var right = Units.Text("W2", scenario == "shortCode" ? "A1" : "voltage", 8, 10, handle: "H2");
            var options = new ContractMergeOptions();
            // The vertical line at x 7 runs from 8 to 14, passing through the 6.25 to 8 gap and
            // across the row's box from 10 to 12.5.
            if (scenario == "columnLine") options.RulingLines = new List<RulingLine> { new RulingLine(7, 8, 7, 14) };
            // Moving both the position and MinX to 12 makes the gap 12 - 6.25 = 5.75, above two
            // heights (5).
            if (scenario == "wideGap") right.Transform.PositionX = right.BoundingBox.MinX = 12;
            if (scenario == "turned") { Turn(left, 30); Turn(right, 30); }

            // Only the row join runs here, so the result holds either the joined row or both
            // words, never a paragraph.
            var result = ContractMergeGraphBuilder.JoinRowWords(new[] { left, right }, options);

            if (joined)
            {
                var row = Assert.Single(result);
                Assert.Equal(TranslationUnitType.GroupedText, row.UnitType);
                Assert.Equal("Rated voltage", row.SourceText);
                Assert.Equal("W1,W2", row.Metadata["joined_unit_ids"]);
                // The ids and the locator handles are listed in the order W1 then W2.
                Assert.Equal("H1,H2", row.Metadata["merged_handles"]);
            }
            else
            {
                // OrderBy makes the check independent of the order in which the words are
                // returned.
                Assert.Equal(new[] { "W1", "W2" }, result.Select(u => u.UnitId).OrderBy(x => x));
            }
        }

        /// <summary>
        /// Rotates a unit about the origin. The position point is turned, the box becomes the
        /// axis-aligned bounds of its four turned corners, and the whole TransformData is replaced
        /// with RotationDeg set. At 30°, the upper line's position (0, 10) goes to (-5, 8.66).
        /// </summary>
        private static void Turn(TranslationUnit u, double deg)
        {
            double c = System.Math.Cos(deg * System.Math.PI / 180), s = System.Math.Sin(deg * System.Math.PI / 180);
            var b = u.BoundingBox;
            var xs = new[] { b.MinX * c - b.MinY * s, b.MaxX * c - b.MinY * s, b.MinX * c - b.MaxY * s, b.MaxX * c - b.MaxY * s };
            var ys = new[] { b.MinX * s + b.MinY * c, b.MaxX * s + b.MinY * c, b.MinX * s + b.MaxY * c, b.MaxX * s + b.MaxY * c };
            u.Transform = new TransformData { PositionX = u.Transform.PositionX * c - u.Transform.PositionY * s, PositionY = u.Transform.PositionX * s + u.Transform.PositionY * c, RotationDeg = deg };
            u.BoundingBox = new BoundingBoxData { MinX = xs.Min(), MinY = ys.Min(), MaxX = xs.Max(), MaxY = ys.Max() };
        }

        // A line with no id gets no node, and no group either, whatever its neighbour.
        [Fact]
        public void ALineWithoutAnId_StaysOutOfTheParagraphGroups()
        {
            // The first unit has a null UnitId, and its handle is null too, because Units.Text
            // falls back to the id.
            var units = new List<TranslationUnit> { Units.Text(null, "The pump shall be installed", 0, 10), Units.Text("U2", "on a concrete base", 0, 6.5) };
            var result = Merge(units, new ContractMergeOptions(), out var graph);
            Assert.Empty(graph.Groups);
            Assert.Equal(2, result.Count);
        }

        // A row JoinRowWords joined can be a paragraph line like any single text.
        [Fact]
        public void JoinedRow_CanBecomeTheFirstLineOfAParagraph()
        {
            // BuildGraph, FlushWordRun and ClusterUnits all say a joined row (U_JOIN_) is a
            // paragraph candidate whose merged_handles ClusterUnits collects.
            var units = new List<TranslationUnit>
            {
                Units.Text("W1", "Rated", 0, 10, handle: "H1"),
                Units.Text("W2", "voltage", 8, 10, handle: "H2"),
                Units.Text("W3", "of the motor", 0, 6.5, handle: "H3"),
            };
            // W1 and W2 share the row at y 10 with a 1.75 gap, and W3 sits 3.5 below, starting at
            // x 0 like the row.
            var result = Merge(units, new ContractMergeOptions(), out _);
            var paragraph = Assert.Single(result);
            Assert.Equal("Rated voltage\nof the motor", paragraph.SourceText);
            Assert.Equal("H1,H2,H3", paragraph.Metadata["merged_handles"]);
        }

        [Fact]
        public void LongParagraph_IsCutIntoGroupsOfAtMostMaxGroupMembers()
        {
            // The baselines are 20, 16.5, 13, 9.5 and 6, so each neighbouring pair is 3.5 apart,
            // as in the aligned case.
            var units = Enumerable.Range(0, 5)
                .Select(i => Units.Text("U" + i, "Line of the paragraph " + i, 0, 20 - 3.5 * i))
                .ToList();
            var options = new ContractMergeOptions { MaxGroupMembers = 2 };

            var result = Merge(units, options, out var graph);

            // Groups are cut from the top: U0 with U1, then U2 with U3, and U4, with no partner
            // left, is not grouped.
            Assert.Equal(new[] { 2, 2 }, graph.Groups.Select(g => g.UnitIds.Count));
            Assert.Equal(new[] { "U0", "U1" }, graph.Groups[0].UnitIds);
            Assert.Equal(3, result.Count); // two paragraphs and the last line alone
            Assert.Equal("U4", result.Last().UnitId);
        }
    }
}
