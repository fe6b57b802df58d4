// Pure GstarCAD .NET 8 legacy geometry/rasterization helper.

using System;
using System.Collections.Generic;
using System.IO;
using Gssoft.Gscad.Geometry;

namespace Drarazo.GstarCAD.Legacy.Tianzheng {
    // Shared tolerance and layout policy for legacy special stroke glyphs.
    internal static class TianzhengStrokeGeometry {
        public const int MaxSegmentsPerCurve = 1024;
        // Standalone geometry safety caps. Runtime and non-preview mesh-only
        // paths may pass a smaller caller-specific maxTotalPoints, but must
        // still inherit this MaxSegmentsPerCurve ceiling.
        public const int MinSegmentsFullTurn = 16;
        public const int MaxAdaptiveDepth = 12;
        public const int MaxTotalPoints = 200000;
        public const int MaxOutputWidth = 4096;
        public const int MaxRefinePasses = 4;
        public const double PixelTolerance = 0.25;
        public const double SampledCheckMargin = 0.8;
        public const double TwoPi = Math.PI * 2.0;

        public static double CheckEpsilon(double radius, StrokeXYZ center) {
            return 1e-6 * Math.Abs(radius)
                + 1e-9 * (Math.Abs(center.X) + Math.Abs(center.Y) + Math.Abs(center.Z))
                + 1e-12;
        }

        // Checked ((x % 2π) + 2π) % 2π without clamping valid full turns.
        public static double NormalizeSweep(double sweep) {
            // Rejects NaN and infinities before the modulo, because a non-finite sweep would
            // otherwise pass through and give NaN.
            if (!StrokeXY.IsFiniteNumber(sweep)) throw new StrokeGeometryException("non_finite_geometry");
            // C# % keeps the sign of the dividend, so a negative sweep stays negative here. For
            // example, -π/2 stays -π/2 and then becomes 3π/2 on the next line.
            sweep %= TwoPi;
            // Maps zero and exact multiples of 2π to 2π rather than 0, so a full circle keeps its
            // whole sweep. The result always lies in (0, 2π].
            if (sweep <= 0.0) sweep += TwoPi;
            return sweep;
        }

        // ceil(16*sweep/2π) with DXF doubles directly. Positive finite
        // tolerance uses R*(1-cos(step/2)) <= tol, where step=sweep/segments.
        public static int ParamSegments(double radiusBound, double sweepAbs, double tolerance) {
            // A negative radius bound is rejected as well. Negative sweeps are allowed because
            // only their magnitude is used.
            if (!StrokeXY.IsFiniteNumber(radiusBound) || !StrokeXY.IsFiniteNumber(sweepAbs)
                || !StrokeXY.IsFiniteNumber(tolerance) || radiusBound < 0.0) {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            // Sweeps beyond one full turn are capped at 2π, so the segment count never grows past
            // what a single circle needs.
            sweepAbs = Math.Min(Math.Abs(sweepAbs), TwoPi);
            if (sweepAbs == 0.0) return 1;
            // The baseline is 16 segments per full turn, scaled to the sweep, with a floor of 2.
            // For example, a sweep of π/2 gives ceil(4) = 4.
            int pi16 = Math.Max(2, (int)Math.Ceiling(MinSegmentsFullTurn * sweepAbs / TwoPi));
            // A zero or negative tolerance, or a zero radius, means no chord-height limit applies,
            // so only the baseline count is returned.
            if (tolerance <= 0.0 || radiusBound == 0.0) return pi16;
            // Uses the small-angle form R*(1-cos(step/2)) ≈ R*step²/8 and solves it for step. For
            // example, R=100 and tol=0.5 give maxStep = sqrt(0.04) = 0.2, so a full turn needs
            // ceil(31.4) = 32 segments.
            double maxStep = Math.Sqrt(8.0 * tolerance / radiusBound);
            double sampled = Math.Ceiling(sweepAbs / maxStep);
            // Throws instead of clamping, so a tolerance too fine for MaxSegmentsPerCurve fails
            // the whole flattening rather than silently missing the tolerance.
            if (sampled > MaxSegmentsPerCurve) throw new StrokeGeometryException("curve_segment_limit");
            return Math.Max(pi16, (int)sampled);
        }

        public static void ArbitraryAxis(StrokeXYZ normal, out StrokeXYZ ax, out StrokeXYZ ay, out StrokeXYZ nz) {
            double len = normal.Length;
            // The !(len > 1e-12) form also catches NaN. A zero-length normal cannot be normalized,
            // so it is rejected.
            if (!normal.IsFinite || !(len > 1e-12)) throw new StrokeGeometryException("invalid_normal");
            nz = normal.Scale(1.0 / len);
            // Follows the DXF arbitrary axis rule: when the unit normal lies within 1/64 of the
            // world Z axis in X and Y, the helper is world Y, otherwise world Z. This keeps the
            // cross product on the next line away from zero.
            StrokeXYZ worldY = Math.Abs(nz.X) < 1.0 / 64.0 && Math.Abs(nz.Y) < 1.0 / 64.0
                ? new StrokeXYZ(0.0, 1.0, 0.0)
                : new StrokeXYZ(0.0, 0.0, 1.0);
            ax = worldY.Cross(nz);
            ax = ax.Scale(1.0 / ax.Length);
            // Builds a right-handed frame (ax, ay, nz). The renormalization only absorbs rounding,
            // because nz and ax are already unit and perpendicular.
            ay = nz.Cross(ax);
            ay = ay.Scale(1.0 / ay.Length);
        }

        // positive bulge is counterclockwise, negative is clockwise.
        public static bool BulgeArc(double x0, double y0, double x1, double y1, double bulge,
            out double cx, out double cy, out double radius, out double start, out double sweep) {
            // The out values are zeroed first so callers see defined numbers even when the method
            // returns false.
            cx = cy = radius = start = sweep = 0.0;
            double dx = x1 - x0;
            double dy = y1 - y0;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // A near-zero bulge is a straight segment, and a near-zero chord has no direction, so
            // both report no arc.
            if (Math.Abs(bulge) < 1e-12 || !(chord > 1e-12)) return false;
            // The bulge is tan(sweep/4), so this inverts it. Its sign carries the direction,
            // giving a signed sweep in (-2π, 2π).
            sweep = 4.0 * Math.Atan(bulge);
            // The signed distance from the chord midpoint to the center along the chord's left
            // normal. For example, from (0,0) to (2,0) with bulge 1, the factor is 0, so the
            // center is (1,0), the radius 1, start π and sweep π.
            double offsetFactor = (chord * (1.0 - bulge * bulge)) / (4.0 * bulge);
            double ux = dx / chord, uy = dy / chord;
            cx = (x0 + x1) / 2.0 - uy * offsetFactor;
            cy = (y0 + y1) / 2.0 + ux * offsetFactor;
            radius = chord / (2.0 * Math.Abs(Math.Sin(sweep / 2.0)));
            start = Math.Atan2(y0 - cy, x0 - cx);
            return true;
        }

        /// <summary>
        /// Projects p onto ab with t clamped to [0,1], so points beyond either end measure to the
        /// nearest endpoint. A zero-length segment gives the distance to a.
        /// </summary>
        public static double DistanceToSegment(StrokeXY p, StrokeXY a, StrokeXY b) {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 0.0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0.0;
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            double ix = a.X + t * dx - p.X;
            double iy = a.Y + t * dy - p.Y;
            return Math.Sqrt(ix * ix + iy * iy);
        }

        public static StrokeLayout ComputeLayout(IList<StrokeContour> contours, double angleRad, int targetHeight, int padding) {
            if (contours == null || !StrokeXY.IsFiniteNumber(angleRad)) return null;
            // Rotates the points by -angleRad, so the bounding box is measured in the text's own
            // baseline frame.
            double cos = Math.Cos(-angleRad), sin = Math.Sin(-angleRad);
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            int points = 0;
            for (int ci = 0; ci < contours.Count; ci++) {
                var contour = contours[ci];
                // A null contour or any non-finite point makes the whole layout fail with null
                // rather than skipping that item.
                if (contour == null) return null;
                for (int pi = 0; pi < contour.Points.Count; pi++) {
                    var p = contour.Points[pi];
                    if (!p.IsFinite) return null;
                    double u = p.X * cos - p.Y * sin;
                    double v = p.X * sin + p.Y * cos;
                    if (u < minU) minU = u; if (u > maxU) maxU = u;
                    if (v < minV) minV = v; if (v > maxV) maxV = v;
                    points++;
                }
            }
            if (points == 0) return null;
            double w = maxU - minU, h = maxV - minV;
            // Extents of 1e-4 or less are replaced by 1 to avoid division by zero for dots or
            // straight runs. The OffX/OffY terms then center the real extent.
            double safeW = w > 1e-4 ? w : 1.0, safeH = h > 1e-4 ? h : 1.0;
            // Despite its name, this is the vertical pixel span that the geometry is scaled to
            // fill after padding.
            int targetW = targetHeight - 2 * padding;
            double maxScaleForW = (MaxOutputWidth - 2 * padding) / (double)targetW;
            double aspect = safeW / safeH;
            // Very wide shapes are treated as taller so that the scaled width fits MaxOutputWidth.
            // For example, targetHeight 128 and padding 8 give 112 and a width limit of 4080/112 ≈
            // 36.4.
            if (aspect > maxScaleForW) { safeH = safeW / maxScaleForW; }
            double s = targetW / safeH;
            int imageW = Math.Max(32, (int)Math.Ceiling(safeW * s + 2 * padding));
            if (imageW > MaxOutputWidth) imageW = MaxOutputWidth;
            if (!StrokeXY.IsFiniteNumber(s) || !(s > 0.0)) return null;
            return new StrokeLayout {
                Cos = cos, Sin = sin, MinX = minU, MinY = minV, Scale = s,
                OffX = padding + (safeW - w) * s / 2.0, OffY = padding + (safeH - h) * s / 2.0,
                Width = imageW, Height = targetHeight
            };
        }

        // PreviewOnly GDI input. FlattenForRender may adaptively refine until pixel
        // tolerance is achieved.
        public static bool FlattenForRender(IList<StrokeSource> sources, double angleRad, int targetHeight, int padding,
            int maxTotalPoints, out List<StrokeContour> contours, out double achievedPixelTolerance, out string reason) {
            // The out values are set up front so every early return leaves them defined.
            contours = null; achievedPixelTolerance = 0.0; reason = null;
            if (sources == null || sources.Count == 0) { reason = "no_strokes"; return false; }
            if (!StrokeXY.IsFiniteNumber(angleRad)) { reason = "non_finite_angle"; return false; }
            bool anyCurve = false;
            for (int i = 0; i < sources.Count; i++) {
                if (sources[i] == null) { reason = "null_source"; return false; }
                anyCurve |= sources[i].IsCurved;
            }
            double budget = 0.0;
            try {
                // Runs up to five flattenings. Each one can move the bounding box and so the
                // scale, which means the tolerance must be checked against the layout of the same
                // pass.
                for (int pass = 0; pass <= MaxRefinePasses; pass++) {
                    // A fresh point budget per pass means the point cap applies to a single
                    // flattening, not to the sum over all passes.
                    var shared = new StrokePointBudget(maxTotalPoints);
                    var staged = new List<StrokeContour>(sources.Count);
                    for (int i = 0; i < sources.Count; i++) staged.Add(sources[i].Flatten(budget, shared));
                    StrokeLayout layout = ComputeLayout(staged, angleRad, targetHeight, padding);
                    if (layout == null) { reason = "layout_failed"; return false; }
                    // Straight-only input has no chord error, so the first layout is accepted as
                    // is.
                    if (!anyCurve) { contours = staged; return true; }
                    double linearTolerance = PixelTolerance / layout.Scale;
                    // Accepts a pass only if the chord tolerance it was flattened with is within
                    // the quarter-pixel limit at this pass's scale. The first pass, flattened with
                    // 0, never qualifies here.
                    if (budget > 0.0 && budget <= linearTolerance * (1.0 + 1e-12)) {
                        contours = staged; achievedPixelTolerance = budget * layout.Scale; return true;
                    }
                    // The 2% margin leaves room for the scale to shift slightly on the next pass.
                    // For example, a scale of 4 gives a limit of 0.0625 and a budget of 0.06125,
                    // which reports 0.245 px when accepted.
                    budget = linearTolerance * 0.98;
                }
                reason = "tolerance_not_converged";
                return false;
            } catch (StrokeGeometryException ex) { reason = ex.Message; return false; }
        }

        /// <summary>
        /// An empty path counts as nothing to remove. Any IO or permission error reports false
        /// rather than throwing.
        /// </summary>
        public static bool DeleteStale(string outputPath) {
            if (string.IsNullOrEmpty(outputPath)) return true;
            try {
                if (File.Exists(outputPath)) File.Delete(outputPath);
                return !File.Exists(outputPath);
            } catch { return false; }
        }

        // Shared PreviewOnly source -> single whole-character raster -> PNG path.
        public static bool RasterizeSources(IList<StrokeSource> sources, double angleRad, int targetHeight, int padding,
            float penWidth, string outputPath, int maxTotalPoints, out string reason) {
            if (string.IsNullOrEmpty(outputPath)) { reason = "no_output_path"; return false; }
            // Removes the old PNG before flattening, so a failure at any later step leaves no
            // outdated image at the path.
            if (!DeleteStale(outputPath)) { reason = "stale_output_locked"; return false; }
            List<StrokeContour> contours;
            double _;
            if (!FlattenForRender(sources, angleRad, targetHeight, padding, maxTotalPoints,
                    out contours, out _, out reason)) return false;
            // Render checks the path and geometry again and rebuilds the same layout from the
            // final contours, so the pixel mapping matches the one the tolerance was checked
            // against.
            return Render(contours, angleRad, targetHeight, padding, penWidth, outputPath, out reason);
        }

        public static bool Render(IList<StrokeContour> contours, double angleRad, int targetHeight, int padding,
            float penWidth, string outputPath, out string reason) {
            reason = null;
            if (string.IsNullOrEmpty(outputPath)) { reason = "no_output_path"; return false; }
            if (!DeleteStale(outputPath)) { reason = "stale_output_locked"; return false; }
            if (contours == null || contours.Count == 0) { reason = "no_strokes"; return false; }
            if (!StrokeXY.IsFiniteNumber(angleRad)) { reason = "non_finite_angle"; return false; }
            StrokeLayout layout = ComputeLayout(contours, angleRad, targetHeight, padding);
            if (layout == null) { reason = "non_finite_or_empty_geometry"; return false; }
            try {
                // The width comes from the layout, but the height is always targetHeight, matching
                // the span the scale was computed for.
                using (var bitmap = new System.Drawing.Bitmap(layout.Width, targetHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                    bitmap.SetResolution(96.0f, 96.0f);
                    using (var g = System.Drawing.Graphics.FromImage(bitmap))
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, penWidth)) {
                          g.PageUnit = System.Drawing.GraphicsUnit.Pixel;
                        g.Clear(System.Drawing.Color.White);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                        var pts = new List<System.Drawing.PointF>();
                        for (int ci = 0; ci < contours.Count; ci++) {
                            var contour = contours[ci];
                            if (contour.Points.Count == 0) continue;
                            pts.Clear();
                            double pathLen = 0.0;
                            for (int pi = 0; pi < contour.Points.Count; pi++) {
                                StrokeXY q = layout.ToPixel(contour.Points[pi]);
                                var p = new System.Drawing.PointF((float)q.X, (float)q.Y);
                                if (pts.Count > 0) {
                                    var last = pts[pts.Count - 1];
                                    double dx = p.X - last.X, dy = p.Y - last.Y;
                                    double segLen = Math.Sqrt(dx * dx + dy * dy);
                                    // Points less than 0.01 px from the last kept point are
                                    // dropped, so repeated vertices do not create degenerate
                                    // segments for GDI+.
                                    if (segLen < 0.01) continue;
                                    pathLen += segLen;
                                }
                                pts.Add(p);
                            }
                            // A contour that collapses to one point or spans less than half a
                            // pixel is drawn as a filled dot of pen diameter, so short strokes
                            // stay visible.
                            if (pts.Count == 1 || pathLen < 0.5) {
                                float dotR = penWidth / 2.0f;
                                g.FillEllipse(System.Drawing.Brushes.Black, pts[0].X - dotR, pts[0].Y - dotR, penWidth, penWidth);
                            } else if (contour.IsClosed && pts.Count >= 3) g.DrawPolygon(pen, pts.ToArray());
                            else g.DrawLines(pen, pts.ToArray());
                        }
                    }
                    bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                return true;
            } catch (Exception ex) {
                // Removes any partial file written before the failure. The reason keeps only the
                // exception type name.
                DeleteStale(outputPath);
                reason = "render_error:" + ex.GetType().Name;
                return false;
            }
        }
    }
    public struct StrokeLineSegment {
        public Gssoft.Gscad.Geometry.Point2d Start;
        public Gssoft.Gscad.Geometry.Point2d End;

        public StrokeLineSegment(Gssoft.Gscad.Geometry.Point2d start, Gssoft.Gscad.Geometry.Point2d end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// An ordered list of points for one stroke, with a flag that marks whether its last point
    /// joins back to its first.
    /// </summary>
    public sealed class StrokePath
    {
        public System.Collections.Generic.List<Gssoft.Gscad.Geometry.Point2d> Points { get; set; }

        public bool IsClosed { get; set; }

        public StrokePath()
        {
            Points = new System.Collections.Generic.List<Gssoft.Gscad.Geometry.Point2d>();
            IsClosed = false;
        }

        /// <summary>
        /// The given points are copied into a new list, so later changes to the source sequence do
        /// not affect this path.
        /// </summary>
        public StrokePath(System.Collections.Generic.IEnumerable<Gssoft.Gscad.Geometry.Point2d> points, bool isClosed)
        {
            Points = new System.Collections.Generic.List<Gssoft.Gscad.Geometry.Point2d>(points);
            IsClosed = isClosed;
        }
    }
}
