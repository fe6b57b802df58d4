/*
 * Groups the single-line text units of a drawing into paragraph units, while keeping list numbers,
 * standalone labels, table-row siblings and ruled-off rows apart. JoinRowWords first strings the
 * pieces of one row into GroupedText units whose ids begin with U_JOIN_. BuildGraph accepts those
 * and single texts as lines, scores each nearby upper/lower pair with EvaluatePair, and unions the
 * Merge pairs into top-down chunks recorded as MergeGroups. ClusterUnits then turns each group
 * into one GroupedText unit joined by newlines and passes the rest through. BuildGraph writes the
 * detected label, row-sibling and item-start id sets onto the options object before scoring any
 * pair, so EvaluatePair called alone sees only the sets a caller supplies.
 */
using Drarazo.Core.Models.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// All members are static and hold no state between calls; the only state that outlives a call
    /// is the id sets BuildGraph stores on the ContractMergeOptions instance it is given.
    /// </summary>
    public static class ContractMergeGraphBuilder
    {
        // 同一列连续文本（如目录的条目编号列 1./2./3.、脚注编号列）若互相 ShouldMerge，聚类后编号与正文被合并，
        // 回译再写回时会把编号和正文全部挤到第一个单元格、其它行变空。
        // 因此识别行首编号标记：无论容差多大，一律判定不合并。
        private static readonly Regex ListItemPattern = new Regex(
            @"^\s*(\d+[\.\)\]]|[（\(]\d+[）\)]|[一二三四五六七八九十]+[、\.])",
            RegexOptions.Compiled);

        // 单元格自身只有 1~3 位数字或单字母 / 汉字数字（"1"、"A"、"二"），视为编号/首字母标签：
        // 表格里这种标签独占一列，绝不能和旁边张数/数量合并。
        private static readonly Regex StandaloneLabelPattern = new Regex(
            @"^\s*[（\(\[【]?\s*(\d{1,3}|[A-Za-z]|[一二三四五六七八九十]{1,3})\s*[）\)\]】\.、,:：]?\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Disjoint-set over unit ids, used by BuildGraph to turn pairwise Merge decisions into
        /// connected components; two lines join one group when a chain of Merge pairs links them,
        /// even if they were never paired directly.
        /// </summary>
        private class UnionFind
        {
            /// <summary>
            /// Maps each id to its parent; an id that maps to itself is a root. Ids appear here
            /// only once Find has touched them.
            /// </summary>
            private readonly Dictionary<string, string> _parent = new Dictionary<string, string>();

            /// <summary>
            /// Returns the root of x, registering x as its own root the first time it is seen, so
            /// unknown ids never throw.
            /// </summary>
            public string Find(string x)
            {
                if (!_parent.TryGetValue(x, out var p))
                {
                    // A new id becomes a singleton set; GetGroups will later report it as a group
                    // of one.
                    _parent[x] = x;
                    return x;
                }

                if (p != x)
                {
                    // Path compression: after the recursive call, x points straight at its root,
                    // so later lookups along this chain take one step.
                    _parent[x] = Find(p);
                }

                return _parent[x];
            }

            /// <summary>
            /// Merges the sets of x and y; calling it with ids already in one set changes nothing.
            /// </summary>
            public void Union(string x, string y)
            {
                var px = Find(x);
                var py = Find(y);
                if (px != py)
                {
                    // The root of x is hung under the root of y, with no rank or size balancing;
                    // path compression in Find keeps chains short in practice.
                    _parent[px] = py;
                }
            }

            /// <summary>
            /// Buckets every registered id by its root, giving one list per component; the lists
            /// are in dictionary order, not sorted by position.
            /// </summary>
            public List<List<string>> GetGroups()
            {
                var groups = new Dictionary<string, List<string>>();
                // The keys are copied first because Find writes to _parent while this loop walks
                // it.
                foreach (var x in _parent.Keys.ToList())
                {
                    var root = Find(x);
                    if (!groups.TryGetValue(root, out var list))
                    {
                        list = new List<string>();
                        groups[root] = list;
                    }

                    list.Add(x);
                }

                return groups.Values.ToList();
            }
        }

        /// <summary>
        /// Decides whether lower may continue the paragraph of upper by running an ordered chain of
        /// checks; the first check that fires returns, so earlier rules override later ones.
        /// Confidence is 1.0 for type or space mismatches, 0.95 or 0.97 for layout vetoes, and 0.6
        /// to 0.92 for the spacing and alignment calls at the end. Only the final alignment block
        /// can return Merge or NeedContext.
        /// </summary>
        public static ContractMergeDecisionResult EvaluatePair(TranslationUnit upper, TranslationUnit lower, ContractMergeOptions options = null)
        {
            // Without options, none of the id sets exist, so the table-row, label and item-start
            // vetoes are skipped and only geometry decides.
            options = options ?? new ContractMergeOptions();

            if (upper == null || lower == null)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 1.0, "unit_null");
            }

            // Only single texts and U_JOIN_ rows count as lines; any other grouped or block text
            // is kept apart.
            if (!IsLineUnit(upper) || !IsLineUnit(lower))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 1.0, "incompatible_unit_type");
            }

            // 表格同一行多个文本单元：行内相邻列绝不能当作段落合并，
            // 否则回译时整行会被折叠到第一列、其它列变空。
            if (options.ForbidTableRowMerge && options.TableRowExcludedUnitIds != null)
            {
                // Either end being flagged as a table-row sibling is enough; the check runs only
                // when ForbidTableRowMerge is on and BuildGraph, or the caller, has filled the
                // set.
                if ((!string.IsNullOrEmpty(upper.UnitId) && options.TableRowExcludedUnitIds.Contains(upper.UnitId))
                    || (!string.IsNullOrEmpty(lower.UnitId) && options.TableRowExcludedUnitIds.Contains(lower.UnitId)))
                {
                    return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "table_row_sibling_detected");
                }
            }

            // A null locator on either side fails this test, so units without a locator never
            // merge.
            if (!SameDrawingSpace(upper.Locator, lower.Locator))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 1.0, "drawing_space_mismatch");
            }

            // Missing layer names compare as empty, so two units without a layer count as the same
            // layer.
            if (options.RequireSameLayer &&
                !string.Equals(upper.LayerName ?? string.Empty, lower.LayerName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 1.0, "layer_mismatch");
            }

            // The style test applies only when both units name a style; one missing style never
            // blocks a merge.
            if (options.RequireSameTextStyle &&
                !string.IsNullOrEmpty(upper.TextStyleName) && !string.IsNullOrEmpty(lower.TextStyleName) &&
                !string.Equals(upper.TextStyleName, lower.TextStyleName, StringComparison.OrdinalIgnoreCase))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 1.0, "text_style_mismatch");
            }

            var angleUpper = upper.Transform?.RotationDeg ?? 0.0;
            var angleLower = lower.Transform?.RotationDeg ?? 0.0;
            // The difference is folded into 0..180 degrees so that wrap-around counts as close:
            // 350 and 10 give 340, which becomes 20.
            var angleDiff = Math.Abs(angleUpper - angleLower) % 360.0;
            if (angleDiff > 180.0)
            {
                angleDiff = 360.0 - angleDiff;
            }

            if (angleDiff > options.AngleToleranceDeg)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "angle_tolerance_exceeded");
            }

            // A missing or non-positive height falls back to 2.5 here, as in every other height
            // read in this class.
            var hUpper = upper.TextHeight > 0 ? upper.TextHeight : 2.5;
            var hLower = lower.TextHeight > 0 ? lower.TextHeight : 2.5;
            var maxH = Math.Max(hUpper, hLower);
            // The height gap is measured relative to the taller line: heights 2.5 and 3.0 give 0.5
            // / 3.0, about 0.17, which must not exceed HeightToleranceRatio.
            if (Math.Abs(hUpper - hLower) / maxH > options.HeightToleranceRatio)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "height_ratio_exceeded");
            }

            // Only the lower line's text is tested: a line starting with a list number such as
            // "3." or "(2)" always begins a new item, while the upper line may carry one.
            if (!string.IsNullOrEmpty(lower.SourceText) && ListItemPattern.IsMatch(lower.SourceText))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "list_item_enumerator_detected");
            }

            // 列表标签（"1"/"A"/"二"）独占一列时，绝不和其它列/行合并；
            // 否则会把"张数"和"数量"两个表格列折成一段，回译时只剩第一个单元格有内容、另一列整列消失。
            if (options.ListLabelUnitIds != null)
            {
                // Either end being a standalone label such as "1" or "A" keeps the pair apart,
                // whatever the distances.
                if ((!string.IsNullOrEmpty(upper.UnitId) && options.ListLabelUnitIds.Contains(upper.UnitId))
                    || (!string.IsNullOrEmpty(lower.UnitId) && options.ListLabelUnitIds.Contains(lower.UnitId)))
                {
                    return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "list_label_standalone");
                }
            }

            // 紧跟编号标签开始的列表条目绝不能并入上一条目，
            // 否则回译时整段会折叠到第一格，其它条目变空。
            if (options.ListItemStartUnitIds != null
                && !string.IsNullOrEmpty(lower.UnitId)
                && options.ListItemStartUnitIds.Contains(lower.UnitId))
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.95, "list_item_label_sibling");
            }

            // The mean of both heights is the unit of length for all the spacing tests that
            // follow.
            var avgH = (hUpper + hLower) / 2.0;

            // 线框分隔：两行之间挡着横跨两者所在列的横向分隔线时强制分隔。
            if (options.RulingLines != null && options.RulingLines.Count > 0 && Math.Abs(angleUpper) < 1.0 && Math.Abs(angleLower) < 1.0)
            {
                // Raw world coordinates are used because this block runs only when both lines lie
                // within 1 degree of level.
                var upX = upper.Transform?.PositionX ?? 0.0;
                var upY = upper.Transform?.PositionY ?? 0.0;
                var loX = lower.Transform?.PositionX ?? 0.0;
                var loY = lower.Transform?.PositionY ?? 0.0;
                foreach (var line in options.RulingLines)
                {
                    // Line ownership is checked against the upper unit only; lines without an
                    // owner handle apply to every unit.
                    if (line is null || !LineBelongsToUnit(line, upper))
                    {
                        continue;
                    }

                    var dx = line.X2 - line.X1;
                    var dy = line.Y2 - line.Y1;
                    var len = Math.Sqrt(dx * dx + dy * dy);
                    // A line counts as horizontal when it is at least half a text height long and
                    // rises no more than a tenth of its length.
                    if (len < 0.5 * avgH || Math.Abs(dy) > 0.1 * len)
                    {
                        continue; // 非横线
                    }

                    var yAvg = (line.Y1 + line.Y2) / 2.0;
                    // The line's mean height must lie strictly between the two baselines with a
                    // margin of 0.2 text heights: with baselines at 10 and 5 and avgH 2.5, only
                    // lines between 5.5 and 9.5 count.
                    if (yAvg <= Math.Min(upY, loY) + 0.2 * avgH || yAvg >= Math.Max(upY, loY) - 0.2 * avgH)
                    {
                        continue; // 不在两行之间
                    }

                    // The line's x extent is widened by one text height on each side, and both
                    // line starts must fall inside it, so a rule that covers only one of the two
                    // columns does not separate them.
                    var xLow = Math.Min(line.X1, line.X2) - avgH;
                    var xHigh = Math.Max(line.X1, line.X2) + avgH;
                    if (upX >= xLow && upX <= xHigh && loX >= xLow && loX <= xHigh)
                    {
                        return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.97, "ruling_line_between_rows");
                    }
                }
            }

            // 相邻行基线距离须落在行距范围内
            (var _, var uY) = NormalizeCoords(upper.Transform?.PositionX ?? 0.0, upper.Transform?.PositionY ?? 0.0, angleUpper);
            (var lX, var lY) = NormalizeCoords(lower.Transform?.PositionX ?? 0.0, lower.Transform?.PositionY ?? 0.0, angleUpper);
            // Both points are turned into the upper line's frame, so a positive deltaY means lower
            // sits below upper along that line's up direction.
            var deltaY = uY - lY;
            var minLineSpacing = options.LineSpacingMinRatio * avgH;
            // The allowed baseline step is MinRatio × avgH up to MaxRatio × avgH plus one text
            // height; with heights 2.0 and 3.0 (avgH 2.5) and a MaxRatio of 1.0, steps up to 5.0
            // pass.
            var maxLineSpacing = options.LineSpacingMaxRatio * avgH + avgH;
            if (deltaY < minLineSpacing || deltaY > maxLineSpacing)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.9, "line_spacing_out_of_range");
            }

            // 段落续行应左对齐；横向偏移略超对齐容差（2.5 倍以内）属于"可能是续行"灰区，交由 AI 判断。
            (var uX, _) = NormalizeCoords(upper.Transform?.PositionX ?? 0.0, upper.Transform?.PositionY ?? 0.0, angleUpper);
            // Horizontal offset between the two line starts, measured along the upper line's
            // direction.
            var deltaX = Math.Abs(uX - lX);
            // Starts within AlignmentToleranceRatio × avgH of each other are taken as a
            // left-aligned continuation.
            if (deltaX <= options.AlignmentToleranceRatio * avgH)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Merge, 0.92, "paragraph_aligned_continuation");
            }

            // A lower line starting to the right of upper, by at most four text heights, is read
            // as an indented continuation; this runs before the ambiguous test, so rightward
            // offsets up to 4 × avgH never reach it.
            if (lX > uX && (lX - uX) <= 4.0 * avgH)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.Merge, 0.85, "indented_continuation");
            }

            if (deltaX <= 2.5 * options.AlignmentToleranceRatio * avgH)
            {
                return new ContractMergeDecisionResult(ShouldMergeDecision.NeedContext, 0.6, "ambiguous_horizontal_proximity");
            }

            // Anything farther apart horizontally is a separate line, for example a neighbouring
            // column.
            return new ContractMergeDecisionResult(ShouldMergeDecision.Separate, 0.85, "horizontal_alignment_exceeded");
        }

        /// <summary>
        /// 识别表格行兄弟单元格：同一行内横向排开、彼此之间有间距的文本（如"张数 | 数量 | 型号"）。
        /// 这类相邻列文本若被段落续接规则合并，回译时会挤进同一个单元格。
        /// </summary>
        private static HashSet<string> DetectTableRowUnits(List<TranslationUnit> candidates, ContractMergeOptions options, HashSet<string> labelUnitIds)
        {
            // Every unit is compared with every other, so the cost grows with the square of the
            // count. A unit is flagged as soon as one other unit in the same drawing space, other
            // than a label, sits within RowSiblingYRatio × avgH of its baseline and at least
            // RowSiblingMinXGapRatio × avgH away sideways; the other unit is measured in the first
            // unit's rotated frame.
            var result = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < candidates.Count; i++)
            {
                var unit = candidates[i];
                if (unit == null || unit.Transform == null || string.IsNullOrEmpty(unit.UnitId))
                {
                    continue;
                }

                var height = unit.TextHeight > 0.0 ? unit.TextHeight : 2.5;
                var angle = unit.Transform.RotationDeg;
                (var ux, var uy) = NormalizeCoords(unit.Transform.PositionX, unit.Transform.PositionY, angle);

                for (var j = 0; j < candidates.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    var other = candidates[j];
                    if (other == null || other.Transform == null || unit.Locator == null || other.Locator == null)
                    {
                        continue;
                    }

                    if (!SameDrawingSpace(unit.Locator, other.Locator))
                    {
                        continue;
                    }

                    // 标签单元自己是一列，不算"列间有间距的行兄弟"
                    if (labelUnitIds != null && !string.IsNullOrEmpty(other.UnitId) && labelUnitIds.Contains(other.UnitId))
                    {
                        continue;
                    }

                    var otherHeight = other.TextHeight > 0.0 ? other.TextHeight : 2.5;
                    var avgH = (height + otherHeight) / 2.0;

                    (var ox, var oy) = NormalizeCoords(other.Transform.PositionX, other.Transform.PositionY, angle);
                    var deltaY = Math.Abs(uy - oy);
                    var deltaX = Math.Abs(ux - ox);

                    // Only the unit being examined is added; its partner is flagged only if its
                    // own pass over the list finds a match.
                    if (deltaY <= options.RowSiblingYRatio * avgH && deltaX >= options.RowSiblingMinXGapRatio * avgH)
                    {
                        result.Add(unit.UnitId);
                        // One matching sibling settles the unit, so the inner loop stops.
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Matches one to three ASCII letters, optionally followed by an optional hyphen or slash
        /// and one to four digits, such as "AB", "A1" or "X-12"; digits alone do not match.
        /// </summary>
        private static readonly Regex ShortCodePattern = new Regex(
            @"^[A-Za-z]{1,3}([\-/]?\d{1,4})?$",
            RegexOptions.Compiled);

        /// <summary>
        /// 同一行内被拆开的连续文本按行分组后横向串联，回译时合并写入。
        /// </summary>
        public static List<TranslationUnit> JoinRowWords(IEnumerable<TranslationUnit> units, ContractMergeOptions options = null)
        {
            // Null entries are dropped up front and never come back in the result.
            var all = units?.Where(u => u != null).ToList() ?? new List<TranslationUnit>();
            options = options ?? new ContractMergeOptions();
            // With fewer than two units there is nothing to join, and the filtered list is
            // returned unchanged.
            if (all.Count < 2)
            {
                return all;
            }

            // Only single texts with full geometry are join candidates; grouped units, including
            // earlier U_JOIN_ rows, and units flagged with incomplete geometry go straight to the
            // output.
            var words = all.Where(u => u.UnitType == TranslationUnitType.SingleText && !MergeGeometryIncomplete(u)).ToList();
            var others = all.Where(u => u.UnitType != TranslationUnitType.SingleText || MergeGeometryIncomplete(u)).ToList();
            if (words.Count < 2)
            {
                return all;
            }

            // 列表标签不进串联集合，逐个写回。
            var standaloneLabelIds = DetectStandaloneLabels(words);
            // Ids already written to the result, shared with FlushWordRun so no unit is emitted
            // twice.
            var handled = new HashSet<string>(StringComparer.Ordinal);
            // The output starts with the passed-through units, so joined rows come after them
            // rather than in input order.
            var result = new List<TranslationUnit>(others);
            var rowBuckets = new Dictionary<string, List<TranslationUnit>>(StringComparer.Ordinal);

            foreach (var u in words)
            {
                // Units without an id or transform cannot be placed on a row and are kept as they
                // are.
                if (string.IsNullOrEmpty(u.UnitId) || u.Transform == null)
                {
                    result.Add(u);
                    continue;
                }

                // Standalone labels stay single so that each one can be written back to its own
                // cell.
                if (standaloneLabelIds.Contains(u.UnitId))
                {
                    result.Add(u);
                    continue;
                }

                var angle = u.Transform.RotationDeg;
                var spaceKey = GetMergeSpaceKey(u);
                // Words can only join within one drawing space and owner, one layer and one style,
                // ignoring case, and one 2-degree angle step; Math.Round uses banker's rounding,
                // so 0 and 1 degree share key 0 while 3 degrees gives 2.
                var key = string.Format("{0}|{1}|{2}|{3}", spaceKey,
                    (u.LayerName ?? string.Empty).ToUpperInvariant(),
                    (u.TextStyleName ?? string.Empty).ToUpperInvariant(),
                    Math.Round(angle / 2.0));
                if (!rowBuckets.TryGetValue(key, out var bucket))
                {
                    bucket = new List<TranslationUnit>();
                    rowBuckets[key] = bucket;
                }

                bucket.Add(u);
            }

            // Each bucket is split into rows and then into runs separately, so runs never cross
            // buckets.
            foreach (var bucket in rowBuckets.Values)
            {
                var angle0 = bucket[0].Transform?.RotationDeg ?? 0.0;
                // The angle is folded into 0..180 and tested against 90 with a 10-degree margin,
                // so text at 80 to 100 or 260 to 280 degrees, such as 270, is emitted word by
                // word.
                if (Math.Abs((angle0 % 180.0 + 180.0) % 180.0 - 90.0) < 10.0)
                {
                    // 竖排/旋转文本不做串联，逐个翻译
                    foreach (var u in bucket)
                    {
                        // The Add guard keeps a unit from being emitted twice.
                        if (handled.Add(u.UnitId))
                        {
                            result.Add(u);
                        }
                    }

                    continue;
                }

                // 按同基线(±0.7 字高)聚到同一子行；字高相差超过阈值的不归入同一子行。
                var ySorted = bucket.OrderByDescending(w =>
                {
                    (double nx, double ny) = NormalizeCoords(w.Transform.PositionX, w.Transform.PositionY, w.Transform.RotationDeg);
                    return ny;
                }).ToList();
                // Rows are built greedily from the top down: each word joins the first existing
                // row that fits, otherwise it starts a new one.
                var lineGroups = new List<List<TranslationUnit>>();
                foreach (var w in ySorted)
                {
                    // Each word is placed by its baseline in its own rotated frame, using the 2.5
                    // fallback height.
                    var h = w.TextHeight > 0.0 ? w.TextHeight : 2.5;
                    (double nax, double nay) = NormalizeCoords(w.Transform!.PositionX, w.Transform.PositionY, w.Transform.RotationDeg);
                    var placed = false;
                    foreach (var group in lineGroups)
                    {
                        // A word is compared only with the first word of each row, so a row stays
                        // anchored on its highest baseline rather than drifting word by word.
                        var groupW = group[0];
                        var groupH = groupW.TextHeight > 0.0 ? groupW.TextHeight : 2.5;
                        var avgH = (h + groupH) / 2.0;
                        (double ngnx, double ngny) = NormalizeCoords(groupW.Transform!.PositionX, groupW.Transform.PositionY, groupW.Transform.RotationDeg);
                        var dy = Math.Abs(nay - ngny);
                        // Baselines more than 0.7 average heights apart belong to different rows;
                        // with both heights at 2.5 the limit is 1.75.
                        if (dy > 0.7 * avgH)
                        {
                            continue;
                        }

                        // 基线对齐但字高相差较大的不属同一条文本行
                        var sizeDiff = Math.Abs(h - groupH) / Math.Max(h, groupH);
                        // The same relative height test as EvaluatePair keeps a small note beside
                        // large text out of the row.
                        if (sizeDiff > options.HeightToleranceRatio)
                        {
                            continue;
                        }

                        group.Add(w);
                        placed = true;
                        break;
                    }

                    // A word that fits no row starts its own, even as the only member.
                    if (!placed)
                    {
                        lineGroups.Add(new List<TranslationUnit> { w });
                    }
                }

                foreach (var lg in lineGroups)
                {
                    // Each row is ordered left to right along the text direction before runs are
                    // cut.
                    lg.Sort((a, b) =>
                    {
                        (double ax, double ay) = NormalizeCoords(a.Transform!.PositionX, a.Transform.PositionY, a.Transform.RotationDeg);
                        (double bx, double by) = NormalizeCoords(b.Transform!.PositionX, b.Transform.PositionY, b.Transform.RotationDeg);
                        return ax.CompareTo(bx);
                    });

                    // 按间距与分隔线分段：短代码、两侧被竖线隔开或间距过大的相邻文本不串联。
                    var accumulated = new List<TranslationUnit> { lg[0] };
                    // Since a flush resets the run to the current word, prev is always the word
                    // just before cur in the sorted row.
                    for (var j = 1; j < lg.Count; j++)
                    {
                        var prev = accumulated[accumulated.Count - 1];
                        var cur = lg[j];
                        var hA = prev.TextHeight > 0.0 ? prev.TextHeight : 2.5;
                        var hB = cur.TextHeight > 0.0 ? cur.TextHeight : 2.5;
                        var avgH = (hA + hB) / 2.0;
                        (double ax, double ay) = NormalizeCoords(prev.Transform!.PositionX, prev.Transform.PositionY, prev.Transform.RotationDeg);
                        (double bx, double by) = NormalizeCoords(cur.Transform!.PositionX, cur.Transform.PositionY, cur.Transform.RotationDeg);
                        double aRightEdge;
                        // A box with real width gives the right edge directly; a box with zero or
                        // negative width falls back to the estimate below.
                        if (prev.BoundingBox != null && prev.BoundingBox.MaxX > prev.BoundingBox.MinX)
                        {
                            // The box lies on the world axes: its corner farthest along the row,
                            // in the row's frame, is the right edge (MaxX itself for a level row).
                            var box = prev.BoundingBox;
                            var rot = prev.Transform.RotationDeg;
                            aRightEdge = Math.Max(
                                Math.Max(NormalizeCoords(box.MinX, box.MinY, rot).Item1, NormalizeCoords(box.MaxX, box.MinY, rot).Item1),
                                Math.Max(NormalizeCoords(box.MinX, box.MaxY, rot).Item1, NormalizeCoords(box.MaxX, box.MaxY, rot).Item1));
                        }
                        else
                        {
                            // Without a usable box, the right edge is estimated at 0.7 text
                            // heights per character: five characters at height 2.5 reach 8.75 past
                            // the insertion point.
                            aRightEdge = ax + (prev.SourceText ?? string.Empty).Trim().Length * 0.7 * hA;
                        }

                        // Gap from the end of the previous word to the start of the next; zero or
                        // negative means they touch or overlap.
                        var gapX = bx - aRightEdge;
                        var aText = (prev.SourceText ?? string.Empty).Trim();
                        var bText = (cur.SourceText ?? string.Empty).Trim();
                        // At least one side must have four or more characters after trimming, so
                        // pairs of short fragments such as "AB" and "CD" never join.
                        var hasSentence = aText.Length >= 4 || bText.Length >= 4;
                        // Short codes such as part marks or grid labels are kept out of runs, even
                        // beside long text.
                        var isShortCode = IsShortCode(aText) || IsShortCode(bText);
                        // A vertical ruling line between the two words marks a table column
                        // boundary.
                        var hasDivider = HasRowDivider(prev, cur, options);

                        // The next word extends the run only if every rule holds and the gap is
                        // positive and at most two average heights: with both heights 2.5, a gap
                        // of 4.0 joins and 6.0 breaks the run.
                        if (hasSentence && !isShortCode && !hasDivider && gapX > 0.0 && gapX <= 2.0 * avgH)
                        {
                            accumulated.Add(cur);
                        }
                        else
                        {
                            // A break emits the run built so far and starts a new run with the
                            // current word.
                            FlushWordRun(accumulated, result, handled);
                            accumulated = new List<TranslationUnit> { cur };
                        }
                    }

                    // The last run of each row is emitted after the loop.
                    FlushWordRun(accumulated, result, handled);
                }
            }

            // The result holds the passed-through units, then single words and joined rows bucket
            // by bucket; each input unit appears either on its own or inside exactly one joined
            // row.
            return result;
        }

        /// <summary>
        /// 判断同一行两个相邻文本之间是否有竖向分隔线（表格列线）：
        /// 竖线须落在两段文本之间，且纵向跨过左侧文本的基线。
        /// </summary>
        private static bool HasRowDivider(TranslationUnit left, TranslationUnit right, ContractMergeOptions options)
        {
            // Without ruling lines or transforms there is nothing to test, so no divider is
            // reported.
            if (options.RulingLines == null || left.Transform == null || right.Transform == null)
            {
                return false;
            }

            // The inline sums below apply the same rotation as NormalizeCoords, putting the line
            // and both words into the left word's frame.
            var theta = left.Transform.RotationDeg * Math.PI / 180.0;
            var cos = Math.Cos(theta);
            var sin = Math.Sin(theta);
            var lx = left.Transform.PositionX * cos + left.Transform.PositionY * sin;
            var rx = right.Transform.PositionX * cos + right.Transform.PositionY * sin;
            var ry = -left.Transform.PositionX * sin + left.Transform.PositionY * cos;
            // Only the left word's height is used as the unit of length here.
            var avgH = left.TextHeight > 0 ? left.TextHeight : 2.5;

            foreach (var line in options.RulingLines)
            {
                // Line ownership is checked against the left word only.
                if (line == null || !LineBelongsToUnit(line, left))
                {
                    continue;
                }

                var lineX1 = line.X1 * cos + line.Y1 * sin;
                var lineX2 = line.X2 * cos + line.Y2 * sin;
                var lineY1 = -line.X1 * sin + line.Y1 * cos;
                var lineY2 = -line.X2 * sin + line.Y2 * cos;

                // A line shorter than half a text height along the row's up direction is ignored.
                if (Math.Abs(lineY2 - lineY1) < avgH * 0.5)
                {
                    continue; // 纵向过短
                }

                // A line whose sideways drift exceeds a tenth of its height is not treated as a
                // column line.
                if (Math.Abs(lineX2 - lineX1) > Math.Abs(lineY2 - lineY1) * 0.1)
                {
                    continue; // 非竖线
                }

                var lineXMid = (lineX1 + lineX2) / 2.0;
                // The line's midpoint must lie strictly between the two word starts, and the left
                // baseline must fall within the line's span widened by 0.2 heights; the right
                // word's height along the row is not checked.
                if (lineXMid > Math.Min(lx, rx) && lineXMid < Math.Max(lx, rx)
                    && ry >= Math.Min(lineY1, lineY2) - avgH * 0.2
                    && ry <= Math.Max(lineY1, lineY2) + avgH * 0.2)
                {
                    return true;
                }
            }

            return false;
        }

        // Single texts and the rows JoinRowWords joined ("U_JOIN_") are the lines a paragraph is built from.
        private static bool IsLineUnit(TranslationUnit u) => u.UnitType == TranslationUnitType.SingleText
            || (u.UnitType == TranslationUnitType.GroupedText && u.UnitId != null && u.UnitId.StartsWith("U_JOIN_", StringComparison.Ordinal));

        /// <summary>
        /// Units carrying this metadata key, whatever its value, are left out of row joining and of
        /// the merge graph.
        /// </summary>
        private static bool MergeGeometryIncomplete(TranslationUnit unit)
        {
            return unit.Metadata != null && unit.Metadata.ContainsKey("merge_geometry_incomplete");
        }

        /// <summary>
        /// A line with no owner handle applies to every unit; otherwise its owner must equal the
        /// unit's locator owner, ignoring case, and a unit without a locator matches only ownerless
        /// lines.
        /// </summary>
        private static bool LineBelongsToUnit(RulingLine line, TranslationUnit unit)
        {
            return string.IsNullOrEmpty(line.OwnerHandle)
                || (unit.Locator != null && string.Equals(line.OwnerHandle, unit.Locator.OwnerHandle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decides whether a text is a short code that must not join a run.
        /// </summary>
        private static bool IsShortCode(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty text counts as a code, so an empty neighbour always breaks a run.
                return true;
            }

            var trimmed = text.Trim();
            // Texts over six characters, or containing a space, are never codes; only the
            // remaining short tokens are tested against the pattern.
            if (trimmed.Length > 6)
            {
                return false;
            }

            if (trimmed.Contains(" "))
            {
                return false;
            }

            return ShortCodePattern.IsMatch(trimmed);
        }

        /// <summary>
        /// 把累积的连续单词串刷新进结果：2 个以上的串合并为一个 GroupedText 单元，原句以空格串接；
        /// 单个单元原样写回。
        /// </summary>
        private static void FlushWordRun(List<TranslationUnit> run, List<TranslationUnit> result, HashSet<string> consumed)
        {
            // Emits a run: a single unit as is, or several as one GroupedText. Its U_JOIN_ id lets
            // BuildGraph treat the joined row as one paragraph line.
            if (run == null || run.Count == 0)
            {
                return;
            }

            // A single-word run is written back only if it has not been emitted already.
            if (run.Count == 1)
            {
                if (consumed.Add(run[0].UnitId))
                {
                    result.Add(run[0]);
                }

                return;
            }

            var first = run[0];
            // Locator handles of all run members, trimmed and deduplicated ignoring case, with
            // empty ones dropped.
            var handles = run.Where(m => m.Locator != null && !string.IsNullOrEmpty(m.Locator.Handle))
                .Select(m => m.Locator!.Handle!.Trim())
                .Where(h => h.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The id is U_JOIN_ plus eight hex digits of a new Guid. The texts are joined with
            // spaces in left-to-right order, the height is the tallest member's, and locator,
            // transform, layer, style and region come from the leftmost word.
            var joined = new TranslationUnit
            {
                UnitId = "U_JOIN_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                UnitType = TranslationUnitType.GroupedText,
                Status = TranslationUnitStatus.Clustered,
                SourceText = string.Join(" ", run.Select(m => (m.SourceText ?? string.Empty).Trim())),
                NormalizedText = string.Join(" ", run.Select(m => (m.NormalizedText ?? string.Empty).Trim())),
                LayerName = first.LayerName,
                TextStyleName = first.TextStyleName,
                TextHeight = run.Max(m => m.TextHeight),
                Locator = CloneLocator(first.Locator),
                Transform = CloneTransform(first.Transform),
                Region = first.Region,
                ShouldTranslate = ShouldTranslateDecision.Unknown,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            };

            // The joined box is the union of all member boxes, so it spans the whole row.
            joined.BoundingBox = new BoundingBoxData
            {
                MinX = run.Min(m => m.BoundingBox.MinX),
                MinY = run.Min(m => m.BoundingBox.MinY),
                MinZ = run.Min(m => m.BoundingBox.MinZ),
                MaxX = run.Max(m => m.BoundingBox.MaxX),
                MaxY = run.Max(m => m.BoundingBox.MaxY),
                MaxZ = run.Max(m => m.BoundingBox.MaxZ)
            };

            // Members are recorded by count, ids and handles so that the joined row can be traced
            // back to its source entities.
            joined.Metadata["joined_word_count"] = run.Count.ToString();
            joined.Metadata["joined_unit_ids"] = string.Join(",", run.Select(m => m.UnitId));
            joined.Metadata["joined_handles"] = string.Join(",", handles);
            // The same handle list is stored under merged_handles because ClusterUnits reads that
            // key to collect the source handles of a joined member.
            joined.Metadata["merged_handles"] = string.Join(",", handles);
            joined.Metadata["merged_unit_count"] = run.Count.ToString();

            // Every member is marked consumed so none of them is emitted again on its own.
            foreach (var m in run)
            {
                consumed.Add(m.UnitId);
            }

            result.Add(joined);
        }

        /// <summary>
        /// Builds the merge graph: one node per candidate with an id, one edge per scored pair, and
        /// one group per chunk of Merge-connected lines. It scores pairs only inside a drawing
        /// space and owner, and only downward from each line until the baseline gap passes a
        /// cutoff.
        /// </summary>
        public static MergeGraph BuildGraph(IEnumerable<TranslationUnit> units, ContractMergeOptions options = null)
        {
            options = options ?? new ContractMergeOptions();
            // Each call gets a fresh graph id, so two calls over the same units yield different
            // ids.
            var graph = new MergeGraph { GraphId = $"MG_{Guid.NewGuid():N}" };
            if (units is null)
            {
                return graph;
            }

            // Candidates match IsLineUnit and also skip units flagged with incomplete geometry;
            // any other unit is left out of the graph.
            var candidateUnits = units.Where(u => u != null
                && !MergeGeometryIncomplete(u)
                && (u.UnitType == TranslationUnitType.SingleText
                    || (u.UnitType == TranslationUnitType.GroupedText && !string.IsNullOrEmpty(u.UnitId) && u.UnitId.StartsWith("U_JOIN_", StringComparison.Ordinal)))).ToList();

            if (candidateUnits.Count == 0)
            {
                return graph;
            }

            // The three id sets are computed over the candidates only and written onto the options
            // object before any pair is scored; the options object keeps them after this call
            // returns.
            options.ListLabelUnitIds = DetectStandaloneLabels(candidateUnits);
            if (options.ForbidTableRowMerge)
            {
                // When ForbidTableRowMerge is off, TableRowExcludedUnitIds keeps whatever value
                // the options object already had.
                options.TableRowExcludedUnitIds = DetectTableRowUnits(candidateUnits, options, options.ListLabelUnitIds);
            }

            // Item starts are long texts sitting just right of a label on the same baseline;
            // EvaluatePair blocks each of them from joining the line above.
            options.ListItemStartUnitIds = DetectItemStartUnits(candidateUnits, options.ListLabelUnitIds, options);

            var nodesById = new Dictionary<string, MergeNode>();
            foreach (var unit in candidateUnits)
            {
                // Units without an id still take part in pairing but get no node and never join a
                // group.
                if (!string.IsNullOrEmpty(unit.UnitId))
                {
                    var node = new MergeNode { UnitId = unit.UnitId, Locator = CloneLocator(unit.Locator) };
                    graph.Nodes.Add(node);
                    nodesById[unit.UnitId] = node;
                }
            }

            var edges = new List<MergeEdge>();
            var uf = new UnionFind();

            // Pairs are formed only within one space key, which includes the owner handle outside
            // paper space, and within one layer when RequireSameLayer is set.
            var spatialGroups = candidateUnits.GroupBy(u => $"{GetMergeSpaceKey(u)}|{(options.RequireSameLayer ? u.LayerName ?? string.Empty : string.Empty)}");
            foreach (var layerGroup in spatialGroups)
            {
                var layerUnits = layerGroup.ToList();
                // Units are sorted top-down by baseline, with both units turned by the first
                // unit's angle, so the inner loop walks downward from each upper unit.
                layerUnits.Sort((a, b) =>
                {
                    var angle = a.Transform != null ? a.Transform.RotationDeg : 0.0;
                    (var ax, var ay) = NormalizeCoords(a.Transform != null ? a.Transform.PositionX : 0.0, a.Transform != null ? a.Transform.PositionY : 0.0, angle);
                    (var bx, var by) = NormalizeCoords(b.Transform != null ? b.Transform.PositionX : 0.0, b.Transform != null ? b.Transform.PositionY : 0.0, angle);
                    return by.CompareTo(ay);
                });

                for (var i = 0; i < layerUnits.Count; i++)
                {
                    var upper = layerUnits[i];
                    // Only the upper unit's height sets the scan cutoff.
                    var avgH = upper.TextHeight > 0 ? upper.TextHeight : 2.5;

                    for (var j = i + 1; j < layerUnits.Count; j++)
                    {
                        var lower = layerUnits[j];
                        (var _, var uY) = NormalizeCoords(upper.Transform != null ? upper.Transform.PositionX : 0.0, upper.Transform != null ? upper.Transform.PositionY : 0.0, upper.Transform != null ? upper.Transform.RotationDeg : 0.0);
                        (var _, var lY) = NormalizeCoords(lower.Transform != null ? lower.Transform.PositionX : 0.0, lower.Transform != null ? lower.Transform.PositionY : 0.0, upper.Transform != null ? upper.Transform.RotationDeg : 0.0);
                        // The scan stops at the first unit beyond (LineSpacingMaxRatio + 1.5) ×
                        // height, which is one and a half heights past EvaluatePair's own limit:
                        // with height 2.5 and a MaxRatio of 1.0 the cutoff is 6.25, so a pair 5.5
                        // apart still gets a Separate edge.
                        if (uY - lY > (options.LineSpacingMaxRatio + 1.5) * avgH)
                        {
                            break;
                        }

                        // Every pair inside the cutoff gets an edge and a trace, whatever the
                        // decision. Only Merge joins units, and only units with an id, in the
                        // union-find, so NeedContext pairs stay apart here.
                        var evalResult = EvaluatePair(upper, lower, options);
                        var edge = new MergeEdge
                        {
                            FromUnitId = upper.UnitId,
                            ToUnitId = lower.UnitId,
                            Decision = evalResult.Decision,
                            Confidence = evalResult.Confidence
                        };

                        edge.Trace.Decisions.Add(new DecisionResult
                        {
                            DecisionId = Guid.NewGuid().ToString("N"),
                            UnitId = $"{upper.UnitId}->{lower.UnitId}",
                            Type = DecisionType.ShouldMerge,
                            Source = DecisionSource.LocalRule,
                            Value = evalResult.Decision.ToString(),
                            Reason = evalResult.Reason,
                            CreatedAtUtc = DateTime.UtcNow
                        });

                        edges.Add(edge);

                        if (evalResult.Decision == ShouldMergeDecision.Merge
                            && !string.IsNullOrEmpty(upper.UnitId) && !string.IsNullOrEmpty(lower.UnitId))
                        {
                            uf.Union(upper.UnitId, lower.UnitId);
                        }
                    }
                }
            }

            graph.Edges = edges;

            // Group ids are numbered across the whole graph, giving GRP_0001, GRP_0002 and so on.
            var groupCounter = 1;
            var groups = uf.GetGroups();
            // Options at zero or below fall back to at most 40 members and 1500 characters per
            // group.
            var maxMembers = options.MaxGroupMembers > 0 ? options.MaxGroupMembers : 40;
            var maxChars = options.MaxGroupChars > 0 ? options.MaxGroupChars : 1500;
            foreach (var groupUnitIds in groups)
            {
                // Groups of one, which arise from ids that only touched Find, carry nothing to
                // merge.
                if (groupUnitIds.Count < 2)
                {
                    continue;
                }

                // 聚类按 Y 自上而下，贪心切块控制组大小
                var ordered = groupUnitIds.OrderByDescending(id =>
                {
                    // Ids are looked up by a linear search over the candidates; members without a
                    // transform sort as if at height 0.
                    var m = candidateUnits.FirstOrDefault(x => x.UnitId == id);
                    if (m is null || m.Transform == null)
                    {
                        return 0.0;
                    }

                    (var _, var ny) = NormalizeCoords(m.Transform.PositionX, m.Transform.PositionY, m.Transform.RotationDeg);
                    return ny;
                }).ToList();

                var chunks = new List<List<string>>();
                var current = new List<string>();
                var currentChars = 0;
                foreach (var id in ordered)
                {
                    var m = candidateUnits.FirstOrDefault(x => x.UnitId == id);
                    var len = m != null && m.SourceText != null ? m.SourceText.Length : 0;
                    // Chunks are cut greedily in top-down order, closing the current chunk before
                    // a member would break either limit. With a 1500-character limit, three
                    // 600-character lines give chunks of two and one. A single line longer than
                    // the limit still forms its own chunk.
                    if (current.Count > 0 && (current.Count >= maxMembers || currentChars + len > maxChars))
                    {
                        chunks.Add(current);
                        current = new List<string>();
                        currentChars = 0;
                    }

                    current.Add(id);
                    currentChars += len;
                }

                // The last open chunk is kept even if it is small; the size check below then
                // decides.
                if (current.Count > 0)
                {
                    chunks.Add(current);
                }

                foreach (var chunk in chunks)
                {
                    // One-line chunks are dropped, so their unit stays a plain line in
                    // ClusterUnits.
                    if (chunk.Count < 2)
                    {
                        continue;
                    }

                    // Group ids use a four-digit counter, so groups from one graph sort in
                    // creation order.
                    var groupId = $"GRP_{groupCounter++:D4}";
                    var group = new MergeGroup
                    {
                        GroupId = groupId,
                        UnitIds = chunk,
                        Decision = ShouldMergeDecision.Merge
                    };

                    group.Trace.Decisions.Add(new DecisionResult
                    {
                        DecisionId = Guid.NewGuid().ToString("N"),
                        UnitId = groupId,
                        Type = DecisionType.ShouldMerge,
                        Source = DecisionSource.LocalRule,
                        Value = ShouldMergeDecision.Merge.ToString(),
                        Reason = $"Clustered {chunk.Count} units into a paragraph group",
                        CreatedAtUtc = DateTime.UtcNow
                    });

                    graph.Groups.Add(group);
                }
            }

            return graph;
        }

        /// <summary>
        /// Turns each graph group into one GroupedText unit and returns it together with all units
        /// not taken by any group; with no groups the non-null input comes back unchanged.
        /// </summary>
        public static List<TranslationUnit> ClusterUnits(IEnumerable<TranslationUnit> units, MergeGraph graph)
        {
            var allUnits = units?.Where(u => u != null).ToList() ?? new List<TranslationUnit>();
            if (graph is null || graph.Groups is null || graph.Groups.Count == 0)
            {
                return allUnits;
            }

            // Unit ids are dictionary keys here, so each input unit must have a distinct, non-null
            // id.
            var unitsById = allUnits.ToDictionary(u => u.UnitId, u => u);
            // Only ids actually found among the units are marked used; ids in a group that match
            // no unit are skipped.
            var usedInGroup = new HashSet<string>();
            var result = new List<TranslationUnit>();

            foreach (var group in graph.Groups)
            {
                if (group.UnitIds is null || group.UnitIds.Count < 2)
                {
                    continue;
                }

                var groupUnits = new List<TranslationUnit>();
                foreach (var uid in group.UnitIds)
                {
                    if (unitsById.TryGetValue(uid, out var unit))
                    {
                        groupUnits.Add(unit);
                        usedInGroup.Add(uid);
                    }
                }

                if (groupUnits.Count == 0)
                {
                    continue;
                }

                // Group ids arrive in BuildGraph's top-down order, so the first member is the
                // topmost line and supplies the locator, transform, layer and style.
                var first = groupUnits[0];
                var aggregated = new TranslationUnit
                {
                    UnitId = $"U_GRP_{group.GroupId}",
                    UnitType = TranslationUnitType.GroupedText,
                    Status = TranslationUnitStatus.Clustered,
                    SourceText = string.Join("\n", groupUnits.Select(m => m.SourceText)),
                    NormalizedText = string.Join("\n", groupUnits.Select(m => m.NormalizedText)),
                    LayerName = first.LayerName,
                    TextStyleName = first.TextStyleName,
                    TextHeight = first.TextHeight,
                    Locator = CloneLocator(first.Locator),
                    Transform = CloneTransform(first.Transform),
                    Region = first.Region,
                    ShouldTranslate = ShouldTranslateDecision.Unknown,
                    CreatedAtUtc = DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                aggregated.BoundingBox = new BoundingBoxData
                {
                    MinX = groupUnits.Min(m => m.BoundingBox.MinX),
                    MinY = groupUnits.Min(m => m.BoundingBox.MinY),
                    MinZ = groupUnits.Min(m => m.BoundingBox.MinZ),
                    MaxX = groupUnits.Max(m => m.BoundingBox.MaxX),
                    MaxY = groupUnits.Max(m => m.BoundingBox.MaxY),
                    MaxZ = groupUnits.Max(m => m.BoundingBox.MaxZ)
                };

                aggregated.Metadata["merged_group_id"] = group.GroupId;
                aggregated.Metadata["merged_unit_count"] = groupUnits.Count.ToString();
                aggregated.Metadata["merged_unit_ids"] = string.Join(",", groupUnits.Select(m => m.UnitId));
                // Handles come from each member's locator and also from merged_handles, which
                // joined rows from FlushWordRun carry, so the group points at every source entity.
                var mergedHandles = new List<string>();
                foreach (var member in groupUnits)
                {
                    if (member.Locator != null && !string.IsNullOrEmpty(member.Locator.Handle))
                    {
                        mergedHandles.Add(member.Locator.Handle!.Trim());
                    }

                    // 已串联的成员在 merged_handles 中带有其全部原始句柄，需一并收集。
                    if (member.Metadata != null && member.Metadata.TryGetValue("merged_handles", out var existing) && !string.IsNullOrEmpty(existing))
                    {
                        // The stored handle list is split on commas, with empty tokens and
                        // surrounding spaces discarded.
                        foreach (var token in existing.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var t = token.Trim();
                            if (t.Length > 0)
                            {
                                mergedHandles.Add(t);
                            }
                        }
                    }
                }

                // Duplicates are removed ignoring case, keeping the first spelling seen.
                aggregated.Metadata["merged_handles"] = string.Join(",", mergedHandles.Distinct(StringComparer.OrdinalIgnoreCase));

                // 合并单元的整体高度：成员 TextHeight 的最大值与成员包围盒高度的最大值。
                var mergedH = 0.0;
                // The tallest nominal height among the members.
                foreach (var m in groupUnits)
                {
                    if (m.TextHeight > mergedH)
                    {
                        mergedH = m.TextHeight;
                    }
                }

                var measuredH = 0.0;
                foreach (var m in groupUnits)
                {
                    // A box on the world axes is as tall as its line only when the line lies
                    // within 1° of level; a turned line's box also spans its length.
                    if (m.BoundingBox != null && Math.Abs(m.Transform?.RotationDeg ?? 0.0) < 1.0)
                    {
                        var d = m.BoundingBox.MaxY - m.BoundingBox.MinY;
                        if (d > measuredH)
                        {
                            measuredH = d;
                        }
                    }
                }

                // The height is the larger of the tallest nominal height and the tallest level
                // member box. Members at 2.5 with boxes 2.5 and 2.8 tall give 2.8. When both are
                // zero, the first member's height stays and no height metadata is written.
                var effHeight = mergedH > 0.0 ? mergedH : 0.0;
                if (measuredH > effHeight)
                {
                    effHeight = measuredH;
                }

                // Both measured and nominal maxima are written to metadata only when a height was
                // actually set.
                if (effHeight > 0.0)
                {
                    aggregated.TextHeight = effHeight;
                    aggregated.Metadata["merged_measured_height"] = measuredH.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    aggregated.Metadata["merged_nominal_max"] = mergedH.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                result.Add(aggregated);
            }

            foreach (var unit in allUnits)
            {
                if (!usedInGroup.Contains(unit.UnitId))
                {
                    result.Add(unit);
                }
            }

            // The result lists grouped units in group order first, then every ungrouped unit in
            // its input order.
            return result;
        }

        /// <summary>
        /// Rotates a point by minus the angle, into a frame where the text runs along +X and its
        /// baseline height is Y. For example, at 90 degrees the point (0, 5) becomes about (5, 0).
        /// </summary>
        private static (double, double) NormalizeCoords(double x, double y, double angleDeg)
        {
            // The negative angle gives the inverse rotation, undoing the text's own rotation.
            var rad = -angleDeg * Math.PI / 180.0;
            var nx = x * Math.Cos(rad) - y * Math.Sin(rad);
            var ny = x * Math.Sin(rad) + y * Math.Cos(rad);
            return (nx, ny);
        }

        /// <summary>
        /// Two locators share a drawing space when both exist and have the same space type; paper
        /// space also needs a layout key.
        /// </summary>
        private static bool SameDrawingSpace(EntityLocator left, EntityLocator right)
        {
            if (left == null || right == null || left.SpaceType != right.SpaceType)
            {
                return false;
            }

            // Outside paper space, the space type alone decides. In paper space both layout keys
            // must be equal, ignoring case, and non-blank, so two paper units without a key never
            // match.
            return left.SpaceType != SpaceType.PaperSpace ||
                (!string.IsNullOrWhiteSpace(left.LayoutKey) && string.Equals(left.LayoutKey, right.LayoutKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the bucket key used by JoinRowWords and BuildGraph so that only units in the same
        /// space and owner meet.
        /// </summary>
        private static string GetMergeSpaceKey(TranslationUnit unit)
        {
            if (unit == null || unit.Locator == null)
            {
                // A unit without a locator gets a key with its own id, so units with different ids
                // never share a bucket.
                return "UNKNOWN:" + (unit?.UnitId ?? string.Empty);
            }

            if (unit.Locator.SpaceType == SpaceType.PaperSpace)
            {
                // Paper-space units are keyed by layout; without a layout key each unit is again
                // isolated by its id.
                return string.IsNullOrWhiteSpace(unit.Locator.LayoutKey)
                    ? "PAPER:UNKNOWN:" + (unit.UnitId ?? string.Empty)
                    : "PAPER:" + unit.Locator.LayoutKey;
            }

            // Model-space and other units are keyed by space type and owner handle, so text in
            // different owners never pairs.
            return unit.Locator.SpaceType.ToString() + ":" + (unit.Locator.OwnerHandle ?? string.Empty);
        }

        /// <summary>
        /// Returns a field-by-field copy with its own BlockPath list, so the merged unit does not
        /// share that list with its source; a null source yields an empty locator.
        /// </summary>
        private static EntityLocator CloneLocator(EntityLocator src)
        {
            if (src is null) return new EntityLocator();
            return new EntityLocator
            {
                DrawingId = src.DrawingId,
                LayoutKey = src.LayoutKey,
                Handle = src.Handle,
                OwnerHandle = src.OwnerHandle,
                BlockDefinitionHandle = src.BlockDefinitionHandle,
                BlockReferenceHandle = src.BlockReferenceHandle,
                AttributeTag = src.AttributeTag,
                TableRow = src.TableRow,
                TableColumn = src.TableColumn,
                SpaceType = src.SpaceType,
                BlockPath = src.BlockPath is not null ? new List<string>(src.BlockPath) : new()
            };
        }
        /// <summary>
        /// Flags candidates whose trimmed text is a bare label such as "1", "A" or "(12)"; these
        /// ids drive the label veto in EvaluatePair, are skipped as row siblings, and anchor
        /// item-start detection.
        /// </summary>
        private static HashSet<string> DetectStandaloneLabels(List<TranslationUnit> candidates)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var unit in candidates)
            {
                if (unit == null || string.IsNullOrEmpty(unit.UnitId))
                {
                    continue;
                }

                var text = (unit.SourceText ?? string.Empty).Trim();
                // Texts over four characters are skipped before the pattern runs, so "(12)"
                // qualifies while "(123)" does not.
                if (text.Length == 0 || text.Length > 4)
                {
                    continue;
                }

                if (StandaloneLabelPattern.IsMatch(text))
                {
                    result.Add(unit.UnitId);
                }
            }

            return result;
        }

        /// <summary>
        /// Flags long texts that start a list item: a non-label unit whose baseline is close to a
        /// label's and which starts just to the right of it.
        /// </summary>
        private static HashSet<string> DetectItemStartUnits(List<TranslationUnit> candidates, HashSet<string> labelUnitIds, ContractMergeOptions options)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // Without labels no item can be recognised, and an empty set is returned.
            if (labelUnitIds == null || labelUnitIds.Count == 0)
            {
                return result;
            }

            var labels = new List<TranslationUnit>();
            foreach (var unit in candidates)
            {
                if (unit != null && !string.IsNullOrEmpty(unit.UnitId) && labelUnitIds.Contains(unit.UnitId))
                {
                    labels.Add(unit);
                }
            }

            foreach (var unit in candidates)
            {
                if (unit == null || unit.Transform == null || string.IsNullOrEmpty(unit.UnitId) || labelUnitIds.Contains(unit.UnitId))
                {
                    continue;
                }

                var text = (unit.SourceText ?? string.Empty).Trim();
                // Texts under six characters are not treated as item bodies.
                if (text.Length < 6)
                {
                    continue;
                }

                var avgH0 = unit.TextHeight > 0.0 ? unit.TextHeight : 2.5;
                (var ux, var uy) = NormalizeCoords(unit.Transform.PositionX, unit.Transform.PositionY, unit.Transform.RotationDeg);
                foreach (var label in labels)
                {
                    if (label.Locator == null || unit.Locator == null || !SameDrawingSpace(label.Locator, unit.Locator) || label.Transform == null)
                    {
                        continue;
                    }

                    var avgH = ((label.TextHeight > 0.0 ? label.TextHeight : 2.5) + avgH0) / 2.0;
                    (var lx, var ly) = NormalizeCoords(label.Transform.PositionX, label.Transform.PositionY, label.Transform.RotationDeg);
                    // The label and the text must share a baseline within RowSiblingYRatio × their
                    // average height.
                    if (Math.Abs(ly - uy) > options.RowSiblingYRatio * avgH)
                    {
                        continue;
                    }

                    var xGap = ux - lx;
                    // The text must start more than 0.2 and at most 8 average heights to the right
                    // of the label: with both heights 2.5, a text 5.0 past the label qualifies and
                    // one 25 away does not.
                    if (xGap > 0.2 * avgH && xGap <= 8.0 * avgH)
                    {
                        result.Add(unit.UnitId);
                        break;
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Returns a field-by-field copy with its own Matrix array, or a zero 16-element matrix
        /// when the source has none; a null source yields a default transform.
        /// </summary>
        private static TransformData CloneTransform(TransformData src)
        {
            if (src is null) return new TransformData();
            return new TransformData
            {
                PositionX = src.PositionX,
                PositionY = src.PositionY,
                PositionZ = src.PositionZ,
                RotationDeg = src.RotationDeg,
                ScaleX = src.ScaleX,
                ScaleY = src.ScaleY,
                ScaleZ = src.ScaleZ,
                Matrix = src.Matrix is not null ? (double[])src.Matrix.Clone() : new double[16]
            };
        }
    }
}
