/*
 * Three AutoCAD commands rewrite selected text, each inside one transaction. MSL merges
 * single-line texts into one single-line text, MSD merges them into one multi-line paragraph, and
 * MSC breaks each multi-line paragraph into one single-line text per row. MSL and MSD share the
 * same filtering: they keep only unerased DBText and need at least two. Any height of zero or less
 * counts as 2.5 in the average. MSD and MSC both order pieces by baseline, treating Y within half
 * a height as one row, then by X, and pass each row to JoinRowTexts. Nothing is committed until
 * the new entity exists and the sources are erased, so an early return or exception leaves the
 * drawing untouched.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// 墨鼠CAD 插件在 AutoCAD 端的文字整理命令：
    /// - MSL：连行 —— 把框选的多个「单行文字」按版式方向排序，连成 **1 个**单行文字，可 U 一键撤销。
    /// - MSD：连段 —— 把框选的多行散字按行合并为 1 个多行段落。
    /// - MSC：拆段 —— 把多行段落按行拆成单行文字。
    /// </summary>
    public partial class PluginCommands
    {
        /// <summary>
        /// Joins text either left to right or top to bottom, whichever way the insertion points
        /// spread further. The result takes its style, placement and alignment from whichever text
        /// sorts first.
        /// </summary>
        [CommandMethod("MSL")]
        public void JoinLineSelection()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is no editor to prompt, so the command quietly does
            // nothing.
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                var optSel = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[墨鼠CAD-连行] 请框选要连成一行的散字 (右键或回车执行): ",
                };
                // The selection has no type filter, so any entity can be picked; non-text entities
                // are only counted as skipped below.
                var selRes = ed.GetSelection(optSel);
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD-连行] 未选中任何对象，结束。\n");
                    return;
                }

                var ids = selRes.Value.GetObjectIds();
                // All reads and writes share this transaction; leaving the using block without
                // Commit discards every change made inside it.
                using (var trans = doc.TransactionManager.StartTransaction())
                {
                    // 筛出「单行文字」(DBText)
                    var texts = new List<DBText>();
                    int skipped = 0;
                    foreach (var oid in ids)
                    {
                        // The cast yields null for any non-DBText entity, including MText, which
                        // is then counted in skipped.
                        var dbText = trans.GetObject(oid, OpenMode.ForRead) as DBText;
                        if (dbText == null || dbText.IsErased) { skipped++; continue; }
                        texts.Add(dbText);
                    }

                    // Fewer than two texts leaves nothing to join, so the command stops before
                    // anything is written.
                    if (texts.Count < 2)
                    {
                        ed.WriteMessage(string.Format("\n[墨鼠CAD-连行] 可连单行文字不足 2 个 (有效 {0}，跳过 {1})，结束。\n", texts.Count, skipped));
                        return;
                    }

                    // 记录原始包围盒 + 平均字高（排序方向与补空格阈值都靠它）
                    double origMinX = double.MaxValue, origMaxX = double.MinValue, origMinY = double.MaxValue, origMaxY = double.MinValue;
                    // The box spans insertion points only, not rendered text extents, and the
                    // average height feeds both the layout choice and the spacing threshold.
                    double hSum = 0;
                    foreach (var t in texts)
                    {
                        var p = t.Position;
                        if (p.X < origMinX) origMinX = p.X;
                        if (p.X > origMaxX) origMaxX = p.X;
                        if (p.Y < origMinY) origMinY = p.Y;
                        if (p.Y > origMaxY) origMaxY = p.Y;
                        hSum += (t.Height > 0) ? t.Height : 2.5;
                    }
                    double avgH = hSum / texts.Count;
                    // A tie counts as horizontal. For example, points (0,0), (10,1) and (20,0)
                    // give an X spread of 20 against a Y spread of 1, so the texts join left to
                    // right.
                    bool horizontal = (origMaxX - origMinX) >= (origMaxY - origMinY);

                    // 按版式方向排：横排按 X（左 → 右），竖排按 Y 从大到小（上 → 下）
                    texts.Sort((a, b) =>
                    {
                        // Vertical layout sorts by descending Y so the highest text comes first.
                        // List.Sort is not stable, so texts with equal keys keep no defined order.
                        if (horizontal) return a.Position.X.CompareTo(b.Position.X);
                        return b.Position.Y.CompareTo(a.Position.Y);
                    });

                    // 拼接文本：横排时相邻文字插入点 X 间距超过 1.5 倍平均字高处补一个空格
                    var parts = new List<string>();
                    for (int i = 0; i < texts.Count; i++)
                    {
                        string cur = texts[i].TextString ?? string.Empty;
                        if (i > 0 && horizontal)
                        {
                            // The gap is measured between insertion points, so it includes the
                            // earlier text's own width. With avgH 2.5 the threshold is 3.75: texts
                            // at X 0 and 5 get a space, texts at X 0 and 3 do not. Vertical
                            // layouts never get spaces.
                            if (texts[i].Position.X - texts[i - 1].Position.X > 1.5 * avgH)
                                parts.Add(" ");
                        }
                        parts.Add(cur);
                    }
                    string joined = string.Concat(parts);

                    // 合并到第一个文字所属的块记录里
                    var first = texts[0];
                    // The new text goes into the owner of the first sorted text. Texts owned by
                    // other block records still contribute their strings but are counted as
                    // skipped and are not erased.
                    var blockId = first.BlockId;

                    foreach (var t in texts)
                        if (!t.BlockId.Equals(blockId)) skipped++;

                    // The owner is opened for write so an entity can be appended; a
                    // non-BlockTableRecord owner yields null and ends the command.
                    var ms = trans.GetObject(blockId, OpenMode.ForWrite) as BlockTableRecord;
                    if (ms == null)
                    {
                        ed.WriteMessage("\n[墨鼠CAD-连行] 无法打开目标图块，结束。\n");
                        return;
                    }

                    // 克隆第一个文字的样式/图层/方位，写入合并后的那条新文字
                    var newText = new DBText();
                    newText.SetDatabaseDefaults();
                    newText.Normal = first.Normal;
                    newText.Layer = first.Layer;
                    newText.TextStyleId = first.TextStyleId;
                    newText.Rotation = first.Rotation;
                    newText.Height = first.Height;
                    newText.WidthFactor = first.WidthFactor;
                    newText.Color = first.Color;
                    newText.HorizontalMode = first.HorizontalMode;
                    newText.VerticalMode = first.VerticalMode;
                    newText.Position = first.Position;
                    // 左对齐的文字 AlignmentPoint 会被忽略，只有在对齐点有效时才复制
                    if (first.HorizontalMode != TextHorizontalMode.TextLeft ||
                        first.VerticalMode   != TextVerticalMode.TextBase)
                        newText.AlignmentPoint = first.AlignmentPoint;
                    newText.TextString = joined;
                    ms.AppendEntity(newText);
                    // The entity must be appended and registered before AdjustAlignment runs,
                    // because that call recomputes the alignment geometry against the database.
                    // Left/base text skips it because its Position is already final.
                    trans.AddNewlyCreatedDBObject(newText, true);

                    // 对需要对齐定位的文字调整位置
                    if (newText.HorizontalMode != TextHorizontalMode.TextLeft ||
                        newText.VerticalMode   != TextVerticalMode.TextBase)
                        newText.AdjustAlignment(doc.Database);

                    // 删除本图块内的原散字
                    int deleted = 0;
                    foreach (var t in texts)
                    {
                        // Erasing is limited to texts in the target block, matching the skip count
                        // taken earlier.
                        if (!t.BlockId.Equals(blockId)) continue;
                        // The texts were opened ForRead, so they must be upgraded to write before
                        // Erase.
                        t.UpgradeOpen();
                        t.Erase();
                        deleted++;
                    }

                    // Creation and erasure commit together, so a single U undoes the whole join.
                    trans.Commit();
                    ed.WriteMessage(string.Format(
                        "\n[墨鼠CAD-连行] 已连成一行: 共 {0} 个文字合并为 1 个 (跳过 {1})。按 U 可撤销。\n",
                        deleted, skipped));
                }
            }
            catch (System.Exception ex)
            {
                // The exception stops Commit from running, so disposing the transaction drops
                // every change made so far.
                ed.WriteMessage(string.Format("\n[墨鼠CAD-连行] 失败，已回滚: {0}\n", ex.Message));
            }
        }

        // 把多行散落的单行文字（DBText）连成一个多行段落（MText）
        [CommandMethod("MSD")]
        public void JoinParagraphSelection()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                var optSel = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[墨鼠CAD-连段] 请框选要连成一段的多行散字 (右键或回车执行): ",
                };
                var selRes = ed.GetSelection(optSel);
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD-连段] 未选中任何对象，结束。\n");
                    return;
                }

                var ids = selRes.Value.GetObjectIds();
                using (var trans = doc.TransactionManager.StartTransaction())
                {
                    // 筛出「单行文字」(DBText)
                    var texts = new List<DBText>();
                    int skipped = 0;
                    foreach (var oid in ids)
                    {
                        var dbText = trans.GetObject(oid, OpenMode.ForRead) as DBText;
                        if (dbText == null || dbText.IsErased) { skipped++; continue; }
                        texts.Add(dbText);
                    }

                    if (texts.Count < 2)
                    {
                        ed.WriteMessage(string.Format("\n[墨鼠CAD-连段] 可连单行文字不足 2 个 (有效 {0}，跳过 {1})，结束。\n", texts.Count, skipped));
                        return;
                    }

                    // 取平均字高（行距阈值基于它）
                    double avgH = 0;
                    // Zero or negative heights count as 2.5, the same fallback MSL uses.
                    foreach (var t in texts) avgH += (t.Height > 0) ? t.Height : 2.5;
                    avgH /= texts.Count;

                    // 整体排序：先按基线 y（Position.Y）从上到下，Y 差不超过半个字高视为同一行，行内再按 X 从左到右
                    texts.Sort((a, b) =>
                    {
                        // dy is positive when b lies higher, so the higher text sorts first. With
                        // avgH 2.5 the row tolerance is 1.25: Y 100 against 99 falls back to X
                        // order, while Y 100 against 95 puts the Y 100 text first.
                        double dy = b.Position.Y - a.Position.Y;
                        if (Math.Abs(dy) > 0.5 * avgH) return dy.CompareTo(0.0);
                        return a.Position.X.CompareTo(b.Position.X);
                    });

                    // 按基线 y 分行：相邻文字基线差 > 0.5 倍平均字高 ⇒ 换行
                    var rows = new List<string>();                // 每行拼好的文字
                    var rowYs = new List<double>();               // 每行的代表 y（行首文字的 Position.Y）
                    // The current row collects consecutive sorted texts until the next baseline
                    // jump.
                    var current = new List<DBText>();
                    foreach (var t in texts)
                    {
                        // Each text is compared with the last text in the row, not the first.
                        // Baselines 100, 99.5 and 99 therefore stay in one row even though the
                        // ends differ by 1 at avgH 2.5.
                        if (current.Count > 0 && Math.Abs(current[current.Count - 1].Position.Y - t.Position.Y) > 0.5 * avgH)
                        {
                            rows.Add(JoinRowTexts(current, avgH));
                            rowYs.Add(current[0].Position.Y);
                            current.Clear();
                        }
                        current.Add(t);
                    }
                    // The final row has no following jump to trigger it, so it is flushed after
                    // the loop.
                    if (current.Count > 0)
                    {
                        rows.Add(JoinRowTexts(current, avgH));
                        rowYs.Add(current[0].Position.Y);
                    }

                    // 拼段落字符串：用 MText 自身的换行符 \P
                    string joined = string.Join("\\P", rows.ToArray());

                    // 锚在第 1 行（最顶行）左缘
                    var first = texts[0];
                    // After sorting, the first text belongs to the top row, so it supplies the
                    // owner block and the style of the paragraph.
                    var blockId = first.BlockId;
                    var ms = trans.GetObject(blockId, OpenMode.ForWrite) as BlockTableRecord;
                    if (ms == null)
                    {
                        ed.WriteMessage("\n[墨鼠CAD-连段] 无法打开目标图块，结束。\n");
                        return;
                    }

                    // No width is set, so line breaks come only from the \P separators between
                    // rows.
                    var newMText = new MText();
                    newMText.SetDatabaseDefaults();
                    newMText.Normal = first.Normal;
                    newMText.Layer = first.Layer;
                    newMText.TextStyleId = first.TextStyleId;
                    newMText.TextHeight = first.Height;
                    newMText.Color = first.Color;
                    newMText.Rotation = first.Rotation;

                    // 左缘 = 第一行文字中 X 最小值
                    double minX = first.Position.X;
                    // This scans all texts within half a height of the first baseline. With first
                    // at (10,100), a text at (4,100.5) moves the left edge to 4.
                    foreach (var t in texts)
                    {
                        if (Math.Abs(t.Position.Y - first.Position.Y) <= 0.5 * avgH && t.Position.X < minX)
                            minX = t.Position.X;
                    }
                    // With a top-left attachment the Location is the paragraph's top-left corner,
                    // so it is placed one text height above the first baseline.
                    newMText.Attachment = AttachmentPoint.TopLeft;
                    // 定位点略高于第一行的基线（文本顶部）
                    newMText.Location = new Point3d(minX, first.Position.Y + first.Height, first.Position.Z);
                    newMText.Contents = joined;

                    // 用首行到末行的平均基线间距求行距因子 = 实测行距 / (字高 × 5/3)，限制在 0.5 ~ 3.0
                    if (rows.Count >= 2 && rowYs.Count == rows.Count && Math.Abs(first.Rotation) < 0.01)
                    {
                        // This is the average pitch from top to bottom row. For example, rows at Y
                        // 100, 95 and 90 give (100-90)/2 = 5, and with h = 2.5 the factor is
                        // 5 / (2.5 * 5/3) = 1.2, since MText spacing is factor * 5/3 * height.
                        double baselineStep = (rowYs[0] - rowYs[rowYs.Count - 1]) / (rows.Count - 1);
                        // A non-positive first height falls back to the average height. The factor
                        // is computed only for unrotated text (rotation under 0.01 radians).
                        double h = (first.Height > 0) ? first.Height : avgH;
                        // Steps outside 0.5 to 5 times the average height are treated as
                        // unreliable, and the default spacing is kept.
                        if (baselineStep > 0.5 * avgH && baselineStep < 5.0 * avgH && h > 0)
                        {
                            // For example, a step of 10 with h 2.5 gives 10 / 4.1667 = 2.4, which
                            // stays unclamped; a step of 20 would give 4.8, clamped to 3.0.
                            double f = baselineStep / (h * 5.0 / 3.0);
                            if (f < 0.5) f = 0.5;
                            if (f > 3.0) f = 3.0;
                            try
                            {
                                newMText.LineSpacingStyle = LineSpacingStyle.Exactly;
                                newMText.LineSpacingFactor = f;
                            }
                            catch { /* CAD 版本/样式不支持时，退回默认行距 */ }
                        }
                    }

                    ms.AppendEntity(newMText);
                    // The paragraph is added before the sources are erased, so the new entity
                    // exists while the old texts are removed in the same transaction.
                    trans.AddNewlyCreatedDBObject(newMText, true);

                    // 删除同一图块内的原散字，其余计为跳过
                    int deleted = 0;
                    foreach (var t in texts)
                    {
                        // Unlike MSL, MSD counts texts from other blocks as skipped here, while it
                        // erases the rest.
                        if (!t.BlockId.Equals(blockId)) { skipped++; continue; }
                        t.UpgradeOpen();
                        t.Erase();
                        deleted++;
                    }

                    // One commit covers the new paragraph and every erasure, so U reverts the
                    // whole command.
                    trans.Commit();
                    ed.WriteMessage(string.Format(
                        "\n[墨鼠CAD-连段] 已连成一段: {0} 个文字合并为 1 个多行段落 ({1} 行，跳过 {2})。按 U 可撤销。\n",
                        deleted, rows.Count, skipped));
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD-连段] 失败，已回滚: {0}\n", ex.Message));
            }
        }

        // 同一行内相邻文字 X 间隙 > 1.5 倍平均字高 ⇒ 用空格接；否则直接拼接
        static string JoinRowTexts(List<DBText> row, double avgH)
        {
            // Expects the row already sorted left to right. A null string adds nothing, an empty
            // row returns an empty string, and a gap that is zero or negative never adds a space.
            // With avgH 2.5, X values 0, 2 and 8 join as "ab c".
            var parts = new List<string>();
            for (int i = 0; i < row.Count; i++)
            {
                string cur = row[i].TextString ?? string.Empty;
                if (i > 0)
                {
                    double gap = row[i].Position.X - row[i - 1].Position.X;
                    if (gap > 1.5 * avgH) parts.Add(" ");
                }
                parts.Add(cur);
            }
            return string.Concat(parts);
        }

        // MSC：把框选的多行段落（MText）按行拆成单行文字
        [CommandMethod("MSC")]
        public void SplitParagraphSelection()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                var optSel = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[墨鼠CAD-拆段] 请选择要分解为单行文字的多行段落 (右键或回车执行): ",
                };
                var selRes = ed.GetSelection(optSel);
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD-拆段] 未选中任何对象，结束。\n");
                    return;
                }

                // Each selected paragraph is handled independently, but all of them share one
                // transaction and one final commit.
                var ids = selRes.Value.GetObjectIds();
                using (var trans = doc.TransactionManager.StartTransaction())
                {
                    int createdTexts = 0;
                    int sourceParagraphs = 0;
                    int skipped = 0;

                    foreach (var sourceId in ids)
                    {
                        // Only MText entities are split; any other selected entity adds to
                        // skipped.
                        var mt = trans.GetObject(sourceId, OpenMode.ForRead) as MText;
                        if (mt == null || mt.IsErased) { skipped++; continue; }

                        // 按换行标记切行，用来判断段落是否多于一行
                        string[] lines = (mt.Contents ?? string.Empty).Split(new[] { "\\P", "\\p", "\r\n", "\n" },
                                                                              StringSplitOptions.RemoveEmptyEntries);
                        // 仅保留非空行
                        var nonEmpty = new List<string>();
                        foreach (var raw in lines)
                        {
                            string cleaned = (raw ?? string.Empty).Trim();
                            if (cleaned.Length > 0) nonEmpty.Add(cleaned);
                        }
                        // The split lines only decide whether the paragraph spans two or more
                        // non-empty lines; the output rows come from Explode, not from these
                        // strings.
                        if (nonEmpty.Count < 2)
                        {
                            skipped++;  // 单行段落无需拆
                            continue;
                        }

                        var blockId = mt.BlockId;
                        // New texts go into the same block record that owns the paragraph, so
                        // splits inside a block definition stay there.
                        var ms = trans.GetObject(blockId, OpenMode.ForWrite) as BlockTableRecord;
                        if (ms == null) { skipped++; continue; }
                        var parentText = mt;

                        // 1) 用 MText.Explode 炸成单行文本
                        double h = (parentText.TextHeight > 0) ? parentText.TextHeight : 2.5;
                        var coll = new DBObjectCollection();
                        // If Explode throws, the paragraph is counted as skipped and left
                        // unchanged.
                        try { parentText.Explode(coll); }
                        catch { skipped++; continue; }

                        // 2) 只保留非空白的 DBText
                        var textResults = new List<DBText>();
                        // Explode returns objects that are not in the database, and only non-blank
                        // DBText pieces are kept.
                        foreach (DBObject obj in coll)
                        {
                            var dbT = obj as DBText;
                            if (dbT == null) continue;
                            if (string.IsNullOrWhiteSpace(dbT.TextString)) continue;
                            textResults.Add(dbT);
                        }
                        // The paragraph stays untouched if exploding gives fewer than two usable
                        // pieces, and the temporary objects are disposed first.
                        if (textResults.Count < 2)
                        {
                            // 炸开结果不足两段，释放临时对象并跳过
                            foreach (DBObject dbobj in coll) { try { ((DBObject)dbobj).Dispose(); } catch { } }
                            skipped++;
                            continue;
                        }

                        // 3) 按行分组（从上到下、行内从左到右），每行生成一个单行文字
                        textResults.Sort((a, b) =>
                        {
                            // The row tolerance uses the paragraph height h, so pieces whose
                            // baselines differ by up to h/2 merge into one row.
                            double dy = b.Position.Y - a.Position.Y;
                            if (Math.Abs(dy) > 0.5 * h) return dy.CompareTo(0.0);
                            return a.Position.X.CompareTo(b.Position.X);
                        });

                        var rows = new List<List<DBText>>();
                        var currentRow = new List<DBText>();
                        foreach (var t in textResults)
                        {
                            // As in MSD, each piece is compared with the previous one in the row,
                            // so gradual baseline drift stays within one row.
                            if (currentRow.Count > 0 && Math.Abs(currentRow[currentRow.Count - 1].Position.Y - t.Position.Y) > 0.5 * h)
                            {
                                rows.Add(currentRow);
                                currentRow = new List<DBText>();
                            }
                            currentRow.Add(t);
                        }
                        if (currentRow.Count > 0) rows.Add(currentRow);

                        foreach (var row in rows)
                        {
                            // h also sets the spacing threshold, so pieces in a row more than 1.5h
                            // apart are joined with a space.
                            string joined = JoinRowTexts(row, h);

                            // The leftmost piece of the row supplies rotation, width factor,
                            // alignment and position. Height, layer, style and color come from the
                            // paragraph itself.
                            var tAnchor = row[0];
                            var newText = new DBText();
                            newText.SetDatabaseDefaults();
                            newText.Normal = parentText.Normal;
                            newText.Layer = parentText.Layer;
                            newText.TextStyleId = parentText.TextStyleId;
                            newText.Height = h;
                            newText.Color = parentText.Color;
                            newText.Rotation = tAnchor.Rotation;
                            newText.WidthFactor = tAnchor.WidthFactor;
                            newText.HorizontalMode = tAnchor.HorizontalMode;
                            newText.VerticalMode = tAnchor.VerticalMode;
                            newText.Position = tAnchor.Position;
                            if (tAnchor.HorizontalMode != TextHorizontalMode.TextLeft ||
                                tAnchor.VerticalMode   != TextVerticalMode.TextBase)
                                newText.AlignmentPoint = tAnchor.AlignmentPoint;
                            newText.TextString = joined;
                            ms.AppendEntity(newText);
                            trans.AddNewlyCreatedDBObject(newText, true);
                            // As in MSL, alignment is adjusted only after the text is in the
                            // database and only for non-left/base modes.
                            if (newText.HorizontalMode != TextHorizontalMode.TextLeft ||
                                newText.VerticalMode   != TextVerticalMode.TextBase)
                                newText.AdjustAlignment(doc.Database);
                            // After all rows are created, the exploded pieces are disposed because
                            // they were never added to the database.
                            createdTexts++;
                        }

                        // 4) 释放炸开产生的临时对象
                        foreach (DBObject dbobj in coll) { try { ((DBObject)dbobj).Dispose(); } catch { } }

                        // 5) 删原段落
                        parentText.UpgradeOpen();
                        // The paragraph is erased only after its replacement texts exist; it was
                        // opened ForRead, so it is upgraded first.
                        parentText.Erase();
                        sourceParagraphs++;
                    }

                    // The commit covers every processed paragraph at once, so one U restores them
                    // all.
                    trans.Commit();
                    ed.WriteMessage(string.Format(
                        "\n[墨鼠CAD-拆段] 已分解 {0} 个段落为 {1} 个单行文字 (跳过 {2})。按 U 可撤销。\n",
                        sourceParagraphs, createdTexts, skipped));
                }
            }
            catch (System.Exception ex)
            {
                // An exception anywhere stops the commit, so no paragraph is split, even those
                // processed before the failure.
                ed.WriteMessage(string.Format("\n[墨鼠CAD-拆段] 失败，已回滚: {0}\n", ex.Message));
            }
        }
    }
}
