/*
 * Draws each write-back candidate as a closed four-corner polyline in AutoCAD's transient
 * graphics, highlighting the one whose CandidateId matches the selection. The static Drawables
 * list holds every polyline currently shown, so Show first calls Clear and then adds new
 * transients, while Clear erases and disposes all of them. The overlay stays on screen until one
 * of these runs again.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Drarazo.AutoCAD.Legacy.Tianzheng
{
    internal static class TianzhengCandidateOverlay
    {
        /// <summary>
        /// An empty collection, passed unchanged to every AddTransient and EraseTransient call.
        /// </summary>
        private static readonly IntegerCollection ViewportFilter = new IntegerCollection();
        private static readonly List<Drawable> Drawables = new List<Drawable>();

        public static void Show(System.Collections.Generic.IList<TianzhengWritebackItem> items, string selectedId)
        {
            Clear();
            // A null or empty list just leaves the overlay cleared.
            if (items == null || items.Count == 0) return;

            TransientManager tm;
            try 
            {
                tm = TransientManager.CurrentTransientManager;
            } 
            catch 
            { 
                // If the transient manager can't be obtained nothing is drawn, but the previous
                // overlay has already been removed.
                return;
            }

            if (tm == null) return;

            for (int i = 0; i < items.Count; i++)
            {
                TianzhengWritebackItem item = items[i];
                if (item == null) continue;
                
                // Matching ignores case; a null or empty selectedId highlights nothing.
                bool isSelected = !string.IsNullOrEmpty(selectedId) && 
                                  string.Equals(item.CandidateId, selectedId, StringComparison.OrdinalIgnoreCase);
                
                Polyline poly = CreateBox(item, isSelected);
                Drawables.Add(poly);
                
                try
                {
                    // DirectTopmost draws the boxes above the drawing's own graphics.
                    tm.AddTransient(poly, TransientDrawingMode.DirectTopmost, 128, ViewportFilter);
                }
                catch
                {
                    // Ignore failed transients, dispose to prevent memory leaks
                    poly.Dispose();
                    Drawables.Remove(poly);
                }
            }
        }

        public static void Clear()
        {
            TransientManager tm = null;
            try 
            { 
                tm = TransientManager.CurrentTransientManager;
            } 
            catch { }

            // Each drawable is disposed even when the manager is missing or erasing it fails.
            for (int i = 0; i < Drawables.Count; i++)
            {
                Drawable d = Drawables[i];
                if (tm != null)
                {
                    try
                    {
                        tm.EraseTransient(d, ViewportFilter);
                    }
                    catch { }
                }
                
                try
                {
                    d.Dispose();
                }
                catch { }
            }
            Drawables.Clear();
        }

        private static Polyline CreateBox(TianzhengWritebackItem item, bool selected)
        {
            double[] xs = new double[4];
            double[] ys = new double[4];
            // Corners come from the center, size and rotation in the order the helper fills xs and
            // ys, and become vertices 0 to 3 with zero width and bulge.
            TianzhengGeometryHelper.GetOrientedBoxCorners(
                item.CenterX, item.CenterY, item.Width, item.Height, item.RotationRad, xs, ys);

            Polyline poly = new Polyline();
            for (int i = 0; i < 4; i++)
            {
                poly.AddVertexAt(i, new Point2d(xs[i], ys[i]), 0.0, 0.0, 0.0);
            }
            poly.Closed = true;
            
            if (selected)
            {
                poly.Color = Color.FromRgb(255, 84, 10); // Orange
            }
            else
            {
                poly.Color = Color.FromRgb(80, 120, 80); // Faint green
            }
            return poly;
        }
    }
}
