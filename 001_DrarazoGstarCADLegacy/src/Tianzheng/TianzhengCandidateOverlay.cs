/*
 * Draws writeback candidate boxes as temporary outlines in the drawing view, one closed
 * four-corner polyline per item, with the selected candidate in its own colour. Show always clears
 * the previous set first. Every polyline it hands to the transient manager is kept in a static
 * list, so that Clear can erase it with the same viewport filter and dispose it.
 */
using System;
using System.Collections.Generic;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.GraphicsInterface;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    internal static class TianzhengCandidateOverlay
    {
        private static readonly IntegerCollection ViewportFilter = new IntegerCollection();
        /// <summary>
        /// Holds every polyline currently given to the transient manager; only Show adds to it and
        /// only Clear empties it.
        /// </summary>
        private static readonly List<Drawable> Drawables = new List<Drawable>();

        public static void Show(IList<TianzhengWritebackItem> items, string selectedId)
        {
            Clear();
            if (items == null || items.Count == 0) return;

            TransientManager manager;
            // Without a transient manager nothing is drawn, and the earlier outlines have already
            // been cleared.
            try { manager = TransientManager.CurrentTransientManager; }
            catch { return; }
            if (manager == null) return;

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;

                // Ids match ignoring case; a null or empty selectedId selects nothing.
                bool isSelected = !string.IsNullOrEmpty(selectedId) &&
                    string.Equals(item.CandidateId, selectedId, StringComparison.OrdinalIgnoreCase);

                var polyline = CreateBox(item, isSelected);
                Drawables.Add(polyline);
                try
                {
                    manager.AddTransient(
                        polyline,
                        TransientDrawingMode.DirectTopmost,
                        128,
                        ViewportFilter);
                }
                catch
                {
                    // A polyline the manager refused is disposed and forgotten here so Clear does
                    // not try to erase it.
                    polyline.Dispose();
                    Drawables.Remove(polyline);
                }
            }
        }

        /// <summary>Erases scratch polylines and releases native peers.</summary>
        public static void Clear()
        {
            TransientManager manager = null;
            try { manager = TransientManager.CurrentTransientManager; }
            catch { }

            // Disposal runs even without a manager, so native objects are released although
            // nothing is erased from the screen.
            for (int i = 0; i < Drawables.Count; i++)
            {
                var d = Drawables[i];
                if (manager != null)
                {
                    // The polyline belongs to the transient manager until it is erased.
                    try { manager.EraseTransient(d, ViewportFilter); }
                    catch { }
                }
                try { d.Dispose(); }
                catch { }
            }
            Drawables.Clear();
        }

        private static Polyline CreateBox(TianzhengWritebackItem item, bool selected)
        {
            double[] xs = new double[4];
            double[] ys = new double[4];
            // The helper fills the two arrays with the rotated box's corners in order, and the
            // loop uses them as given with zero bulge and width.
            TianzhengGeometryHelper.GetOrientedBoxCorners(
                item.CenterX, item.CenterY, item.Width, item.Height, item.RotationRad, xs, ys);

            var polyline = new Polyline();
            for (int c = 0; c < 4; c++)
            {
                polyline.AddVertexAt(c, new Point2d(xs[c], ys[c]), 0, 0, 0);
            }
            // Closing adds the edge from the fourth corner back to the first.
            polyline.Closed = true;
            
            if (selected)
            {
                // Orange for the selected candidate: RGB(255, 84, 10)
                polyline.Color = Color.FromRgb(255, 84, 10);
            }
            else
            {
                // Faded green for candidate highlight: RGB(80, 120, 80)
                polyline.Color = Color.FromRgb(80, 120, 80);
            }

            return polyline;
        }
    }
}
