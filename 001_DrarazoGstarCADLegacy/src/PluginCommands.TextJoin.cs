/*
 * Three editor commands convert between scattered single-line texts and joined text. MSL and MSD
 * read the selected DBText entities, order them by position and concatenate their strings. MSL
 * writes one DBText styled after the first sorted text; MSD splits the texts into rows by Y and
 * writes one MText with the rows separated by \P. MSC goes the other way: it explodes each
 * multi-line MText into fragments, regroups them into rows and writes one DBText per row. Every
 * command works inside one transaction, appending new entities before erasing old ones, and
 * reaches Commit only at the end of that block. MSD and MSC both use JoinRowTexts, which expects
 * its row already sorted by X.
 */
using System.Collections.Generic;
using System;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace Drarazo.GstarCAD.Legacy
{
    // [青竹CAD] 文字命令集：连行 (MSL)、连段 (MSD)、拆段 (MSC)。
    public partial class PluginCommands
    {
        // MSL : 青竹CAD·连行。交互框选一组散字后，按主方向排序并连成一整行文字，
        // 生成一个新的 DBText，并把框选到的旧单字删除。
        [CommandMethod("MSL")]
        public void JoinLineSelection()
        {
            // With no active document or editor there is nowhere to prompt, so the command returns
            // silently.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null)
            {
                return;
            }
            Editor ed = doc.Editor;

            // Any exception below is caught and reported; because Commit sits at the end of the
            // transaction block, a throw leaves the transaction uncommitted when it is disposed,
            // so appended or erased entities are not kept.
            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[青竹CAD-连行] 请框选要连成一行的散字 (右键或回车执行): ";
                PromptSelectionResult selRes = ed.GetSelection(pso);

                // A cancelled prompt, a null value and an empty selection all end the command
                // here, before any transaction is opened.
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[青竹CAD-连行] 未选中任何对象，结束。\n");
                    return;
                }

                ObjectId[] ids = selRes.Value.GetObjectIds();

                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    // 收集所有选中的单字文字，便于后续排序与合并后删除
                    List<DBText> texts = new List<DBText>();
                    int skipped = 0;
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Objects are opened read-only; the as-cast yields null for anything that
                        // is not a DBText, such as MText or lines, and those are counted as
                        // skipped instead of raising an error.
                        DBText t = tr.GetObject(ids[i], OpenMode.ForRead) as DBText;
                        if (t == null || t.IsErased)
                        {
                            skipped++;
                            continue;
                        }
                        texts.Add(t);
                    }

                    // Joining needs at least two texts; returning inside the using block disposes
                    // the transaction, which is harmless because nothing has been changed yet.
                    if (texts.Count < 2)
                    {
                        ed.WriteMessage(string.Format("\n[青竹CAD-连行] 可连单行文字不足 2 个 (有效 {0}，跳过 {1})，结束。\n",
                            texts.Count, skipped));
                        return;
                    }

                    // 先粗算全体包围盒范围，判定主方向 (横排/竖排)
                    double xMin = double.MaxValue, xMax = double.MinValue;
                    double yMin = double.MaxValue, yMax = double.MinValue;
                    // Extents are measured from insertion points only, and a height of zero or
                    // less counts as 2.5 so the average size stays positive.
                    double sizeSum = 0.0;
                    for (int i = 0; i < texts.Count; i++)
                    {
                        Point3d p = texts[i].Position;
                        if (p.X < xMin) xMin = p.X;
                        if (p.X > xMax) xMax = p.X;
                        if (p.Y < yMin) yMin = p.Y;
                        if (p.Y > yMax) yMax = p.Y;
                        sizeSum += (texts[i].Height > 0) ? texts[i].Height : 2.5;
                    }
                    double avgSize = sizeSum / texts.Count;
                    // Example: positions spanning X 0..20 and Y 0..3 give 20 >= 3, so the run is
                    // horizontal; an equal spread also counts as horizontal.
                    bool horizontal = (xMax - xMin) >= (yMax - yMin);  // true: 横排(按 X 升序)；false: 竖排(按 Y 降序)
                    // Example: an average size of 2.5 gives a threshold of 3.75 drawing units
                    // between neighbouring insertion points.
                    double gapThreshold = 1.5 * avgSize;               // 行内相邻字之间的间距阈值

                    // 按主方向排序：横排按 X 升序，竖排按 Y 降序
                    texts.Sort(delegate(DBText a, DBText b)
                    {
                        // The comparator reads the captured horizontal flag, so the sort order
                        // follows the direction decided above.
                        if (horizontal)
                        {
                            return a.Position.X.CompareTo(b.Position.X);
                        }
                        else
                        {
                            // Comparing b against a reverses the order, so the topmost text comes
                            // first in a vertical run.
                            return b.Position.Y.CompareTo(a.Position.Y);
                        }
                    });

                    // 拼接 TextString：横排时相邻两字的 X 坐标差超过 1.5*avgSize 视为分词，插入一个空格
                    List<string> lines = new List<string>();
                    for (int i = 0; i < texts.Count; i++)
                    {
                        string s = texts[i].TextString ?? string.Empty;
                        // Spaces are only ever inserted in horizontal runs; a vertical column is
                        // concatenated with no separators. Example with threshold 3.75: texts "A"
                        // at X=0 and "B" at X=5 give gap 5, so the result is "A B".
                        if (i > 0 && horizontal)
                        {
                            double gap = texts[i].Position.X - texts[i - 1].Position.X;
                            if (gap > gapThreshold)
                            {
                                lines.Add(" ");
                            }
                        }
                        lines.Add(s);
                    }
                    string joined = string.Concat(lines.ToArray());

                    // 以主方向起点的那个文字作为模板：继承它的块/所在层/样式/高度(字号)/宽度因子/颜色/对正
                    DBText template = texts[0];
                    // After sorting, the template is the leftmost text of a horizontal run or the
                    // topmost text of a vertical one.
                    ObjectId targetBtrId = template.BlockId;

                    // 不属于同一图块的散字计入跳过数
                    for (int i = 0; i < texts.Count; i++)
                    {
                        // Texts whose owner block differs from the template's are counted as
                        // skipped and are not erased later, although their strings were already
                        // added to the joined text above.
                        if (!texts[i].BlockId.Equals(targetBtrId))
                        {
                            skipped++;
                        }
                    }

                    // The owner block is opened for write because the new entity is appended to
                    // it.
                    BlockTableRecord target = tr.GetObject(targetBtrId, OpenMode.ForWrite) as BlockTableRecord;
                    if (target == null)
                    {
                        ed.WriteMessage("\n[青竹CAD-连行] 无法打开目标图块，结束。\n");
                        return;
                    }

                    // 新建一整行文字，插入到模板所在图块
                    DBText joinedText = new DBText();
                    // Defaults are applied first so that the template values assigned next
                    // override them.
                    joinedText.SetDatabaseDefaults();
                    joinedText.Normal = template.Normal;
                    joinedText.Layer = template.Layer;
                    joinedText.TextStyleId = template.TextStyleId;
                    joinedText.Rotation = template.Rotation;
                    joinedText.Height = template.Height;
                    joinedText.WidthFactor = template.WidthFactor;
                    joinedText.Color = template.Color;
                    joinedText.HorizontalMode = template.HorizontalMode;
                    joinedText.VerticalMode = template.VerticalMode;
                    joinedText.Position = template.Position;
                    // For left/baseline justification the Position alone anchors the text; any
                    // other justification also needs the AlignmentPoint copied.
                    if (template.HorizontalMode != TextHorizontalMode.TextLeft ||
                        template.VerticalMode != TextVerticalMode.TextBase)
                    {
                        joinedText.AlignmentPoint = template.AlignmentPoint;
                    }
                    joinedText.TextString = joined;

                    // The entity is appended and registered with the transaction before
                    // AdjustAlignment runs, so the justified placement is recomputed for the new,
                    // longer string.
                    target.AppendEntity(joinedText);
                    tr.AddNewlyCreatedDBObject(joinedText, true);

                    if (joinedText.HorizontalMode != TextHorizontalMode.TextLeft ||
                        joinedText.VerticalMode != TextVerticalMode.TextBase)
                    {
                        joinedText.AdjustAlignment(doc.Database);
                    }

                    // 删除被连起来的旧单字
                    int removed = 0;
                    // The erase loop uses the same owner-block test as the skip count, so only
                    // texts in the template's block are removed.
                    for (int i = 0; i < texts.Count; i++)
                    {
                        if (!texts[i].BlockId.Equals(targetBtrId))
                        {
                            continue;
                        }
                        // Each text was opened for read, so it must be upgraded before Erase can
                        // change it.
                        texts[i].UpgradeOpen();
                        texts[i].Erase();
                        removed++;
                    }

                    // Commit applies the new text and all erasures together; the message counts
                    // removed texts only, while skipped covers both non-text objects and texts in
                    // other blocks.
                    tr.Commit();
                    ed.WriteMessage(string.Format("\n[青竹CAD-连行] 已连成一行: 共 {0} 个文字合并为 1 个 (跳过 {1})。按 U 可撤销。\n",
                        removed, skipped));
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[青竹CAD-连行] 失败，已回滚: {0}\n", ex.Message));
            }
        }

        // MSD : 青竹CAD·连段。用户框选一组散的、可能多行的单字 (DBText)，
        // 先按 Y 坐标分行 (相邻字 Y 差 <= 0.5*平均字高 视为同一行)，行内按 X 升序连字
        // (相邻字距 > 1.5*平均字高 时插入 1 个空格)，再把全部行用 MText 硬换行码 "\P"
        // 合并为一个多行段落文字 (MText)。合并成功后删除框选到的单字；
        // 若出现异常，事务回滚，旧单字保持不变。
        [CommandMethod("MSD")]
        public void JoinParagraphSelection()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null)
            {
                return;
            }
            Editor ed = doc.Editor;

            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[青竹CAD-连段] 请框选要连成一段的多行散字 (右键或回车执行): ";
                PromptSelectionResult selRes = ed.GetSelection(pso);

                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[青竹CAD-连段] 未选中任何对象，结束。\n");
                    return;
                }

                ObjectId[] ids = selRes.Value.GetObjectIds();

                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    // ==== Step A : 收集选中的单行文字 ====
                    List<DBText> all = new List<DBText>();
                    int skipped = 0;
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Same read-only filtering as MSL: anything that is not a live DBText is
                        // counted as skipped.
                        DBText t = tr.GetObject(ids[i], OpenMode.ForRead) as DBText;
                        if (t == null || t.IsErased)
                        {
                            skipped++;
                            continue;
                        }
                        all.Add(t);
                    }

                    if (all.Count < 2)
                    {
                        ed.WriteMessage(string.Format("\n[青竹CAD-连段] 可连单行文字不足 2 个 (有效 {0}，跳过 {1})，结束。\n",
                            all.Count, skipped));
                        return;
                    }

                    // 全体平均字符大小 (源文字高度的平均值)
                    double sizeSum = 0.0;
                    for (int i = 0; i < all.Count; i++)
                    {
                        // As in MSL, a non-positive height counts as 2.5 so the tolerances below
                        // never collapse to zero.
                        sizeSum += (all[i].Height > 0) ? all[i].Height : 2.5;
                    }
                    double avgH = sizeSum / all.Count;  // 分行与连字的容差基准

                    // ==== Step B : 按 Y 降序排序，同一行 (Y 差 <= 0.5*avgH) 内按 X 升序，再逐行拼接 ====
                    all.Sort(delegate(DBText a, DBText b)
                    {
                        // Texts whose Y differs by more than half the average height are ordered
                        // top to bottom; closer ones count as the same row and are ordered by X.
                        // Example with avgH 2.5: Y 10 and Y 9.5 differ by 0.5, under the 1.25
                        // tolerance, so they sort by X.
                        double dy = b.Position.Y - a.Position.Y;
                        if (Math.Abs(dy) > 0.5 * avgH)
                        {
                            return dy.CompareTo(0.0);
                        }
                        return a.Position.X.CompareTo(b.Position.X);
                    });

                    List<string> rowContents = new List<string>();      // 每行合并后的文字
                    List<double> rowYs = new List<double>();            // 每行首字的 Y 坐标
                    List<DBText> cur = new List<DBText>();             // 正在拼的当前行
                    for (int i = 0; i < all.Count; i++)
                    {
                        DBText t = all[i];
                        // A new row starts when a text's Y differs from the last text of the
                        // current row by more than 0.5*avgH. Example with avgH 2.5: Y values 10,
                        // 10.2, 6 give rows {10, 10.2} and {6}.
                        if (cur.Count > 0 &&
                            Math.Abs(cur[cur.Count - 1].Position.Y - t.Position.Y) > 0.5 * avgH)
                        {
                            rowContents.Add(JoinRowTexts(cur, avgH));
                            // The first text's Y of each row is kept for the line-spacing estimate
                            // further down.
                            rowYs.Add(cur[0].Position.Y);
                            cur.Clear();
                        }
                        cur.Add(t);
                    }
                    if (cur.Count > 0)
                    {
                        rowContents.Add(JoinRowTexts(cur, avgH));
                        rowYs.Add(cur[0].Position.Y);
                    }

                    // 合并后的成品 TextString (行间以硬换行 \P 分开)
                    string joinedStr = string.Join("\\P", rowContents.ToArray());

                    // ==== Step C : 以排序后的首字为模板创建多行段落文字 (MText) ====
                    DBText template = all[0];
                    ObjectId targetBtrId = template.BlockId;

                    // The owner block is opened for write here; texts from other blocks are only
                    // counted as skipped during the erase step.
                    BlockTableRecord target = tr.GetObject(targetBtrId, OpenMode.ForWrite) as BlockTableRecord;
                    if (target == null)
                    {
                        ed.WriteMessage("\n[青竹CAD-连段] 无法打开目标图块，结束。\n");
                        return;
                    }

                    MText para = new MText();
                    para.SetDatabaseDefaults();
                    para.Normal = template.Normal;
                    para.Layer = template.Layer;
                    para.TextStyleId = template.TextStyleId;
                    para.TextHeight = template.Height;
                    para.Color = template.Color;
                    para.Rotation = template.Rotation;

                    // 段落左上角点：X = 首行中最小 X (即段落左线)，Y = 首行基线 + 首行字高 (即段落顶线)
                    double xLeft = template.Position.X;
                    // Only texts within 0.5*avgH of the template's Y count toward the left edge,
                    // and the smallest X among them wins.
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (Math.Abs(all[i].Position.Y - template.Position.Y) <= 0.5 * avgH)
                        {
                            if (all[i].Position.X < xLeft)
                            {
                                xLeft = all[i].Position.X;
                            }
                        }
                    }
                    // With TopLeft attachment the Location is the paragraph's top-left corner.
                    // Example: a template at (5, 100) with height 3 gives a Y of 103.
                    para.Attachment = AttachmentPoint.TopLeft;
                    para.Location = new Point3d(xLeft, template.Position.Y + template.Height, template.Position.Z);
                    para.Contents = joinedStr;

                    // 行间距：仅对未旋转的多行段落，按源文字的平均行距 / 字高换算行距因子 (限定在 0.5 ~ 3 之间)
                    if (rowContents.Count >= 2 && rowYs.Count == rowContents.Count && Math.Abs(template.Rotation) < 0.01)
                    {
                        // Average pitch between rows. Example: row Ys 100, 95, 90 give (100 - 90)
                        // / 2 = 5.
                        double spans = (rowYs[0] - rowYs[rowYs.Count - 1]) / (rowContents.Count - 1);
                        double srcH  = (template.Height > 0) ? template.Height : avgH;
                        // A pitch outside 0.5..5 times the average height is ignored, leaving
                        // default spacing.
                        if (spans > 0.5 * avgH && spans < 5.0 * avgH && srcH > 0)
                        {
                            // Example: pitch 5 with height 2.5 gives factor 2, so the distance is
                            // 5; pitch 9 with height 2.5 would give 3.6, clamped to 3, so the
                            // distance is 7.5.
                            double factor = spans / srcH;
                            if (factor < 0.5) factor = 0.5;
                            if (factor > 3.0) factor = 3.0;
                            try {
                                para.LineSpacingStyle = LineSpacingStyle.Exactly;
                                para.LineSpacingDistance = factor * srcH;
                            } catch {
                                // 旧版 GstarCAD 无这两个属性，保持默认行距
                            }
                        }
                    }

                    // The paragraph is appended before any source text is erased, so a failure
                    // while creating it leaves the sources in place.
                    target.AppendEntity(para);
                    tr.AddNewlyCreatedDBObject(para, true);

                    // ==== Step D : 段落创建之后，才删除旧的单字 ====
                    // 不属于同一图块的单字不删除，计入跳过数。
                    int removed = 0;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (!all[i].BlockId.Equals(targetBtrId))
                        {
                            skipped++;
                            continue;
                        }
                        all[i].UpgradeOpen();
                        all[i].Erase();
                        removed++;
                    }

                    // One Commit covers the new paragraph and every erasure; the message reports
                    // texts removed, rows produced and objects skipped.
                    tr.Commit();
                    ed.WriteMessage(string.Format("\n[青竹CAD-连段] 已连成一段: {0} 个文字合并为 1 个多行段落 ({1} 行，跳过 {2})。按 U 可撤销。\n",
                        removed, rowContents.Count, skipped));
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[青竹CAD-连段] 失败，已回滚: {0}\n", ex.Message));
            }
        }

        // 把一组已经按 X 升序排好的单字拼接成一行的文字：
        // 同行内相邻字距 <= 1.5 * avgH 视为连字，否则插入一个空格。
        private static string JoinRowTexts(List<DBText> row, double avgH)
        {
            // The string is built piece by piece and concatenated once at the end, with spaces
            // inserted only between pieces.
            List<string> parts = new List<string>();
            for (int i = 0; i < row.Count; i++)
            {
                // A null TextString counts as empty, so it adds nothing but still takes part in
                // the gap test.
                string s = row[i].TextString ?? string.Empty;
                if (i > 0)
                {
                    // The gap is measured between insertion points, not glyph edges. Example with
                    // avgH 2: X 0, 2, 6 for "a", "b", "c" give gaps 2 and 4, so the result is "ab
                    // c".
                    double gap = row[i].Position.X - row[i - 1].Position.X;
                    if (gap > 1.5 * avgH)
                    {
                        parts.Add(" ");
                    }
                }
                parts.Add(s);
            }
            return string.Concat(parts.ToArray());
        }

        // MSC : 青竹CAD·拆段。用户框选一个或多个多行段落文字 (MText)，
        // 本命令将其分解为逐行的单行文字 (DBText)，沿用原段落的图层/样式/颜色，
        // 分解后删除原段落 —— 与 MSD 互为逆操作。
        [CommandMethod("MSC")]
        public void SplitParagraphSelection()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null)
            {
                return;
            }
            Editor ed = doc.Editor;

            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[青竹CAD-拆段] 请选择要分解为单行文字的多行段落 (右键或回车执行): ";
                PromptSelectionResult selRes = ed.GetSelection(pso);

                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[青竹CAD-拆段] 未选中任何对象，结束。\n");
                    return;
                }

                ObjectId[] ids = selRes.Value.GetObjectIds();

                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    int expanded = 0;      // 已拆分的段落数
                    int created = 0;       // 新建单行的总数
                    int skipped = 0;       // 非段落/单行段落/分解失败的
                    // Each selected object is handled on its own; a skipped object never stops the
                    // others.
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // 只处理多行 MText 段落：单行 DBText 没有换行需要展开, 直接跳过
                        MText mt = tr.GetObject(ids[i], OpenMode.ForRead) as MText;
                        if (mt == null || mt.IsErased)
                        {
                            skipped++;
                            continue;
                        }

                        // 按 \P 硬换行及普通换行符拆分内容，用于判断段落是否多行
                        string contents = mt.Contents ?? string.Empty;
                        // Splitting here only decides whether the paragraph has two or more
                        // non-blank lines; the row text itself comes from the exploded fragments.
                        // Example: "A\\PB" yields "A" and "B", so splitting goes ahead.
                        string[] pieces = contents.Split(new string[] { "\\P", "\\p", "\r\n", "\n" },
                            StringSplitOptions.RemoveEmptyEntries);
                        // 进一步去除空白行
                        List<string> lines = new List<string>();
                        for (int k = 0; k < pieces.Length; k++)
                        {
                            string s = pieces[k] ?? string.Empty;
                            s = s.Trim();
                            if (s.Length > 0)
                            {
                                lines.Add(s);
                            }
                        }
                        // A paragraph with fewer than two non-blank lines is counted as skipped
                        // and left untouched.
                        if (lines.Count < 2)
                        {
                            // 段落只有一行或为空，无需分解
                            skipped++;
                            continue;
                        }

                        ObjectId targetBtrId = mt.BlockId;
                        // The owner block is opened for write once per paragraph, inside the same
                        // transaction.
                        BlockTableRecord target = tr.GetObject(targetBtrId, OpenMode.ForWrite) as BlockTableRecord;
                        if (target == null)
                        {
                            skipped++;
                            continue;
                        }

                        // The paragraph height, or 2.5 when it is not positive, sets both the row
                        // and gap tolerances and the height of the new lines.
                        double paraH = (mt.TextHeight > 0) ? mt.TextHeight : 2.5;

                        // 先 Explode 出段落中带真实位置的 DBText，按 Y 降序、X 升序重排，
                        // 再以与 MSD 相同的规则 (paraH*1.5 容差 + 1 个空格) 逐行连字，
                        // 为每行创建一个新的独立 DBText。
                        DBObjectCollection collect = new DBObjectCollection();
                        try
                        {
                            // Explode fills collect with new objects that are not in the database;
                            // if it throws, the paragraph is counted as skipped and left as it
                            // was.
                            mt.Explode(collect);
                        }
                        catch
                        {
                            skipped++;
                            continue;
                        }

                        List<DBText> glyphs = new List<DBText>();
                        foreach (object o in collect)
                        {
                            // Fragments that are not DBText, or whose text is blank, are ignored.
                            DBText g = o as DBText;
                            if (g == null || string.IsNullOrWhiteSpace(g.TextString))
                            {
                                continue;
                            }
                            glyphs.Add(g);
                        }
                        // Fewer than two usable fragments means nothing is split; the fragments
                        // are disposed and the original paragraph is kept.
                        if (glyphs.Count < 2)
                        {
                            // Each Dispose is wrapped on its own so that one failure does not stop
                            // the rest from being released.
                            foreach (DBObject d in collect) { try { d.Dispose(); } catch { } }
                            skipped++;
                            continue;
                        }

                        // 按 Y 降序、同 Y 内按 X 升序排序 (与 MSD 一致)
                        glyphs.Sort(delegate(DBText a, DBText b)
                        {
                            // Same ordering rule as MSD, but the tolerance is half the paragraph
                            // height instead of an average over the selection.
                            double dy = b.Position.Y - a.Position.Y;
                            if (Math.Abs(dy) > 0.5 * paraH)
                            {
                                return dy.CompareTo(0.0);
                            }
                            return a.Position.X.CompareTo(b.Position.X);
                        });

                        // 把排序后的字按 Y 分组为各行
                        List<List<DBText>> rows = new List<List<DBText>>();
                        List<DBText> curRow = new List<DBText>();
                        for (int j = 0; j < glyphs.Count; j++)
                        {
                            DBText g = glyphs[j];
                            // Rows are grouped exactly as in MSD, comparing each fragment with the
                            // last one already in the current row.
                            if (curRow.Count > 0 &&
                                Math.Abs(curRow[curRow.Count - 1].Position.Y - g.Position.Y) > 0.5 * paraH)
                            {
                                rows.Add(curRow);
                                curRow = new List<DBText>();
                            }
                            curRow.Add(g);
                        }
                        if (curRow.Count > 0)
                        {
                            rows.Add(curRow);
                        }

                        // 为每个行生成一条新的整行 DBText(位置取该行首字位置) 并加入图块
                        foreach (List<DBText> row in rows)
                        {
                            // Word gaps use 1.5 times the paragraph height. Example: height 2.5
                            // gives a 3.75 threshold.
                            string txt = JoinRowTexts(row, paraH);
                            DBText first = row[0];
                            DBText line = new DBText();
                            line.SetDatabaseDefaults();
                            line.Normal = mt.Normal;
                            line.Layer = mt.Layer;
                            line.TextStyleId = mt.TextStyleId;
                            // Height comes from the paragraph, while rotation, width factor,
                            // justification and position come from the row's first fragment.
                            line.Height = paraH;
                            line.Color = mt.Color;
                            line.Rotation = first.Rotation;
                            line.WidthFactor = first.WidthFactor;
                            line.HorizontalMode = first.HorizontalMode;
                            line.VerticalMode = first.VerticalMode;
                            line.Position = first.Position;
                            // As in MSL, the AlignmentPoint is copied only when the justification
                            // is not left/baseline.
                            if (first.HorizontalMode != TextHorizontalMode.TextLeft ||
                                first.VerticalMode != TextVerticalMode.TextBase)
                            {
                                line.AlignmentPoint = first.AlignmentPoint;
                            }
                            line.TextString = txt;

                            target.AppendEntity(line);
                            tr.AddNewlyCreatedDBObject(line, true);
                            // AdjustAlignment runs only after the line is appended and registered
                            // with the transaction.
                            if (line.HorizontalMode != TextHorizontalMode.TextLeft ||
                                line.VerticalMode != TextVerticalMode.TextBase)
                            {
                                line.AdjustAlignment(doc.Database);
                            }
                            created++;
                        }

                        // 释放 Explode 出的临时对象
                        foreach (DBObject d in collect) { try { d.Dispose(); } catch { } }

                        // The original paragraph is erased only after all of its rows have been
                        // created.
                        mt.UpgradeOpen();
                        mt.Erase();
                        expanded++;
                    }

                    // One Commit covers every paragraph processed in this run.
                    tr.Commit();
                    ed.WriteMessage(string.Format("\n[青竹CAD-拆段] 已分解 {0} 个段落为 {1} 个单行文字 (跳过 {2})。按 U 可撤销。\n",
                        expanded, created, skipped));
                }
            }
            catch (System.Exception ex)
            {
                // After a failure, the message reports the error and the rollback.
                ed.WriteMessage(string.Format("\n[青竹CAD-拆段] 失败，已回滚: {0}\n", ex.Message));
            }
        }
    }
}
