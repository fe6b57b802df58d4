using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;
using Drarazo.GstarCAD.Legacy.Tianzheng;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Reads the selected strokes without changing the drawing. A stroke longer than five
        /// typical (median) strokes is left out and counted. The rest are joined into one
        /// unrotated candidate per run of strokes close together on one row, in reading order.
        /// </summary>
        private static TianzhengWritebackPlan CreatePlanFromSelection(Database db, ObjectId[] ids, string drawingId)
        {
            var plan = new TianzhengWritebackPlan { DrawingId = drawingId };
            var strokes = new List<TianzhengSelectedStroke>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    string handle = ent.Handle.ToString();
                    List<StrokePath> paths;
                    // A stroke the rasterizer cannot read would fail its whole candidate, so it
                    // stays out of every candidate.
                    try { paths = TianzhengStrokeRasterizer.ExtractPaths(db, new[] { handle }); }
                    catch (InvalidOperationException) { continue; }

                    var s = new TianzhengSelectedStroke
                    {
                        Handle = handle, Layer = ent.Layer, ColorIndex = ent.ColorIndex,
                        MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue
                    };
                    foreach (var p in paths.SelectMany(path => path.Points))
                    {
                        s.MinX = Math.Min(s.MinX, p.X); s.MaxX = Math.Max(s.MaxX, p.X);
                        s.MinY = Math.Min(s.MinY, p.Y); s.MaxY = Math.Max(s.MaxY, p.Y);
                    }
                    strokes.Add(s);
                }
                tr.Commit();
            }
            if (strokes.Count == 0) return plan;

            Func<TianzhengSelectedStroke, double> size = s => Math.Max(s.MaxX - s.MinX, s.MaxY - s.MinY);
            var sizes = strokes.Select(size).OrderBy(v => v).ToList();
            double typical = sizes[sizes.Count / 2];
            plan.IgnoredLongStrokeCount = strokes.RemoveAll(s => typical > 0 && size(s) > 5 * typical);

            // Strokes join when their gap is at most one typical stroke across, or half of one
            // up and down, so stacked text lines stay apart.
            int n = strokes.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            for (int i = 0; i < n; i++)
            {
                var a = strokes[i];
                for (int j = i + 1; j < n; j++)
                {
                    var b = strokes[j];
                    if (b.MinX - a.MaxX <= typical && a.MinX - b.MaxX <= typical &&
                        b.MinY - a.MaxY <= typical / 2 && a.MinY - b.MaxY <= typical / 2)
                    {
                        parent[Find(i)] = Find(j);
                    }
                }
            }

            var items = new List<TianzhengWritebackItem>();
            foreach (var group in Enumerable.Range(0, n).GroupBy(Find))
            {
                var g = group.Select(i => strokes[i]).OrderBy(s => s.MinX).ToList();
                double minX = g.Min(s => s.MinX), maxX = g.Max(s => s.MaxX);
                double minY = g.Min(s => s.MinY), maxY = g.Max(s => s.MaxY);
                var item = new TianzhengWritebackItem
                {
                    StrokeHandles = g.Select(s => s.Handle).ToList(),
                    CenterX = (minX + maxX) / 2,
                    CenterY = (minY + maxY) / 2,
                    // A flat run such as a lone "一" still gets a box one typical stroke high.
                    Width = Math.Max(maxX - minX, typical),
                    Height = Math.Max(maxY - minY, typical),
                    SourceLayer = g[0].Layer,
                    ColorIndex = g[0].ColorIndex
                };
                item.CustomHeight = TianzhengGeometryHelper.CalculateEffectiveTextHeight(item.Height);
                item.EstimatedCharCount = Math.Max(1, (int)Math.Round(item.Width / item.Height));
                items.Add(item);
            }

            plan.Items = items.OrderByDescending(t => t.CenterY).ThenBy(t => t.CenterX).ToList();
            for (int i = 0; i < plan.Items.Count; i++)
            {
                // The id also names the candidate's OCR image file.
                plan.Items[i].CandidateId = "TZ" + (i + 1).ToString("D3");
            }
            return plan;
        }
    }
}
