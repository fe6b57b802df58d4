/*
 * Defines the geometry model that turns CAD entity data into flat 2D contours for rendering. Each
 * StrokeSource subtype holds one entity's geometry in drawing coordinates. Its Flatten method
 * emits points within a tolerance and charges each point to a StrokePointBudget, while SampleTruth
 * returns evenly spaced reference points. StrokeSources builds sources from raw entity values and
 * checks those values for consistency first. Invalid, non-finite or over-budget geometry throws
 * StrokeGeometryException, whose message is the reason code; StrokeLayout maps contour points to
 * image pixels.
 */
using System;
using System.Collections.Generic;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    internal struct StrokeXY
    {
        public double X; public double Y;
        public StrokeXY(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Finite means neither NaN nor ±infinity; sources check their points with this before
        /// accepting them.
        /// </summary>
        public bool IsFinite { get { return IsFiniteNumber(X) && IsFiniteNumber(Y); } }
        public static bool IsFiniteNumber(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }

    internal struct StrokeXYZ
    {
        public double X; public double Y; public double Z;
        public StrokeXYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Dot(StrokeXYZ o) { return X * o.X + Y * o.Y + Z * o.Z; }
        public StrokeXYZ Cross(StrokeXYZ o) { return new StrokeXYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public bool IsFinite { get { return StrokeXY.IsFiniteNumber(X) && StrokeXY.IsFiniteNumber(Y) && StrokeXY.IsFiniteNumber(Z); } }
        public StrokeXYZ Scale(double s) { return new StrokeXYZ(X * s, Y * s, Z * s); }
    }

    /// <summary>Flattened polyline contour.</summary>
    internal sealed class StrokeContour
    {
        public readonly List<StrokeXY> Points = new List<StrokeXY>();
        public bool IsClosed;
    }

    /// <summary>Thrown when a captured stroke cannot be faithfully rasterized; the candidate is rejected:geometry.</summary>
    internal sealed class StrokeGeometryException : Exception
    {
        public StrokeGeometryException(string reason) : base(reason) { }
    }

    /// <summary>
    /// A budget is passed to Flatten and charged for every point added to a contour.
    /// </summary>
    internal sealed class StrokePointBudget
    {
        public readonly int Limit;
        public int Used;
        public StrokePointBudget(int limit) { Limit = limit; }

        public void Take(int n)
        {
            // Comparing Used against Limit - n avoids overflowing Used + n. With Limit 10 and Used
            // 8, Take(3) throws because 8 > 7, while Take(2) brings Used to exactly 10. A negative
            // count is rejected outright.
            if (n < 0 || Used > Limit - n)
            {
                throw new StrokeGeometryException("point_budget_exceeded");
            }
            Used += n;
        }
    }

    /// <summary>One captured stroke source in WCS.</summary>
    internal abstract class StrokeSource
    {
        public abstract bool IsCurved { get; }
        public abstract StrokeContour Flatten(double tolerance, StrokePointBudget budget);
        /// <summary>count equal-parameter segments, count + 1 points.</summary>
        public abstract List<StrokeXY> SampleTruth(int count);
    }

    /// <summary>Straight chain: polyline captured as LWPOLYLINE bulge 0 / line / point.</summary>
    internal sealed class StraightSource : StrokeSource
    {
        readonly List<StrokeXY> _points;
        readonly bool _closed;

        /// <summary>
        /// The points are copied into a new list, so later changes to the caller's list do not
        /// affect the source.
        /// </summary>
        public StraightSource(IList<StrokeXY> points, bool closed)
        {
            _points = new List<StrokeXY>(points);
            _closed = closed;
        }

        public override bool IsCurved { get { return false; } }

        public override StrokeContour Flatten(double tolerance, StrokePointBudget budget)
        {
            if (_points.Count == 0)
            {
                throw new StrokeGeometryException("empty_entity");
            }
            // The whole point count is charged before validation, so a non-finite point still
            // consumes budget before the throw.
            budget.Take(_points.Count);
            StrokeContour contour = new StrokeContour { IsClosed = _closed };
            for (int i = 0; i < _points.Count; i++)
            {
                if (!_points[i].IsFinite)
                {
                    throw new StrokeGeometryException("non_finite_geometry");
                }
                contour.Points.Add(_points[i]);
            }
            return contour;
        }

        /// <summary>
        /// Ignores count and returns a copy of the vertices, since straight segments have nothing
        /// between their ends to sample.
        /// </summary>
        public override List<StrokeXY> SampleTruth(int count)
        {
            return new List<StrokeXY>(_points);
        }
    }

    /// <summary>Circle/Arc/Ellipse: center + major/minor axis vectors, parameter range in radians.</summary>
    internal sealed class EllipseSource : StrokeSource
    {
        /// <summary>
        /// _c is the center and _m and _n are the scaled axis vectors, so each point is c + m·cos t
        /// + n·sin t. _radiusBound is the longer axis length and sets the segment count.
        /// </summary>
        readonly StrokeXYZ _c, _m, _n;
        readonly double _t0, _sweep, _radiusBound;
        readonly bool _full;

        public EllipseSource(StrokeXYZ center, StrokeXYZ major, StrokeXYZ minor,
            double startParam, double endParam, bool fullTurn)
        {
            if (!center.IsFinite || !major.IsFinite || !minor.IsFinite
                || !StrokeXY.IsFiniteNumber(startParam) || !StrokeXY.IsFiniteNumber(endParam))
            {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            _c = center; _m = major; _n = minor;
            _t0 = startParam;
            _full = fullTurn;
            // A full turn uses exactly 2π; any other span goes through NormalizeSweep.
            _sweep = fullTurn ? 2.0 * Math.PI : TianzhengStrokeGeometry.NormalizeSweep(endParam - startParam);
            _radiusBound = Math.Max(major.Length, minor.Length);
        }

        public double RadiusBound { get { return _radiusBound; } }

        public StrokeXYZ PointAt3d(double t)
        {
            double cos = Math.Cos(t), sin = Math.Sin(t);
            return new StrokeXYZ(
                _c.X + _m.X * cos + _n.X * sin,
                _c.Y + _m.Y * cos + _n.Y * sin,
                _c.Z + _m.Z * cos + _n.Z * sin);
        }

        public override bool IsCurved { get { return true; } }

        public override StrokeContour Flatten(double tolerance, StrokePointBudget budget)
        {
            int segments = TianzhengStrokeGeometry.ParamSegments(_radiusBound, _sweep, tolerance);
            // A full ellipse emits segments points and marks the contour closed, so the point at
            // t0 + 2π is not repeated. A partial one emits segments + 1 points, including both
            // ends. With 4 segments, a full circle yields t0, t0 + π/2, t0 + π and t0 + 3π/2.
            int sampleCount = _full ? segments : segments + 1;
            budget.Take(sampleCount);
            StrokeContour contour = new StrokeContour { IsClosed = _full };
            for (int i = 0; i < sampleCount; i++)
            {
                double t = _t0 + _sweep * i / segments;
                StrokeXYZ p3 = PointAt3d(t);
                // Z is dropped, so the contour is the projection onto the XY plane.
                StrokeXY p = new StrokeXY(p3.X, p3.Y);
                if (!p.IsFinite)
                {
                    throw new StrokeGeometryException("non_finite_geometry");
                }
                contour.Points.Add(p);
            }
            return contour;
        }

        /// <summary>
        /// Returns count + 1 points at equal parameter steps, including both ends even for a full
        /// turn.
        /// </summary>
        public override List<StrokeXY> SampleTruth(int count)
        {
            List<StrokeXY> points = new List<StrokeXY>(count + 1);
            for (int i = 0; i <= count; i++)
            {
                StrokeXYZ p3 = PointAt3d(_t0 + _sweep * i / count);
                points.Add(new StrokeXY(p3.X, p3.Y));
            }
            return points;
        }
    }

    /// <summary>2D LWPOLYLINE with OCS elevation and per-vertex bulge. Vertices must lie in one plane.</summary>
    internal sealed class OcsBulgePolylineSource : StrokeSource
    {
        readonly List<StrokeXY> _ocs = new List<StrokeXY>();
        readonly List<double> _bulges;
        readonly bool _closed;
        readonly double _elevation;
        readonly StrokeXYZ _ax, _ay, _nz;
        readonly bool _curved;

        /// <summary>
        /// Vertices arrive in WCS and are expressed in the frame from ArbitraryAxis. Its first two
        /// axes give the OCS X and Y, and the third gives the height used for the planarity check.
        /// </summary>
        public OcsBulgePolylineSource(IList<StrokeXYZ> wcsVertices, IList<double> bulges, StrokeXYZ normal, bool closed)
        {
            if (wcsVertices == null || wcsVertices.Count == 0)
            {
                throw new StrokeGeometryException("empty_entity");
            }
            TianzhengStrokeGeometry.ArbitraryAxis(normal, out _ax, out _ay, out _nz);
            _closed = closed;
            _bulges = new List<double>(bulges ?? new double[0]);
            double minZ = double.MaxValue, maxZ = double.MinValue, maxCoord = 0;
            for (int i = 0; i < wcsVertices.Count; i++)
            {
                StrokeXYZ v = wcsVertices[i];
                if (!v.IsFinite)
                {
                    throw new StrokeGeometryException("non_finite_geometry");
                }
                _ocs.Add(new StrokeXY(v.Dot(_ax), v.Dot(_ay)));
                double z = v.Dot(_nz);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
                maxCoord = Math.Max(maxCoord, Math.Abs(v.X) + Math.Abs(v.Y) + Math.Abs(v.Z));
            }
            // All vertex heights must agree within 1e-9 times the largest sum of absolute
            // coordinates, floored at 1. A vertex at (1000, 0, 0) allows a spread of 1e-6, and
            // near the origin the limit is 1e-9. The midpoint height then serves as the single
            // elevation.
            if (maxZ - minZ > 1e-9 * Math.Max(1.0, maxCoord))
            {
                throw new StrokeGeometryException("non_planar_polyline");
            }
            _elevation = (minZ + maxZ) / 2.0;
            // Every bulge must be finite, and any bulge above 1e-12 in magnitude marks the source
            // as curved. Missing bulges count as 0 when segments are built.
            for (int i = 0; i < _bulges.Count; i++)
            {
                if (!StrokeXY.IsFiniteNumber(_bulges[i]))
                {
                    throw new StrokeGeometryException("non_finite_geometry");
                }
                if (Math.Abs(_bulges[i]) > 1e-12)
                {
                    _curved = true;
                }
            }
        }

        public override bool IsCurved { get { return _curved; } }

        /// <summary>
        /// Maps an OCS point at the stored elevation back to WCS X and Y, dropping Z. ToWcs3 keeps
        /// all three coordinates for the arc checks.
        /// </summary>
        StrokeXY ToWcsXY(double x, double y)
        {
            return new StrokeXY(
                _ax.X * x + _ay.X * y + _nz.X * _elevation,
                _ax.Y * x + _ay.Y * y + _nz.Y * _elevation);
        }

        StrokeXYZ ToWcs3(double x, double y)
        {
            return new StrokeXYZ(
                _ax.X * x + _ay.X * y + _nz.X * _elevation,
                _ax.Y * x + _ay.Y * y + _nz.Y * _elevation,
                _ax.Z * x + _ay.Z * y + _nz.Z * _elevation);
        }

        /// <summary>True when segment i carries a usable bulge; center/chord-mid/arc-mid are exposed for proof.</summary>
        public bool ArcSegmentWcs(int i, out StrokeXYZ center, out double radius, out StrokeXYZ chordMid, out StrokeXYZ arcMid)
        {
            // Segment i joins vertex i to vertex i + 1, wrapping to vertex 0 only when closed, so
            // an open polyline has no segment at its last index. A bulge missing from the list
            // counts as 0, and false is returned whenever BulgeArc finds no arc.
            chordMid = arcMid = center = default(StrokeXYZ);
            radius = 0;
            int v = _ocs.Count;
            if (i < 0 || i >= v || (!_closed && i >= v - 1))
            {
                return false;
            }
            double bulge = i < _bulges.Count ? _bulges[i] : 0;
            StrokeXY a = _ocs[i], b = _ocs[(i + 1) % v];
            double cx, cy, t0, sweep;
            if (!TianzhengStrokeGeometry.BulgeArc(a.X, a.Y, b.X, b.Y, bulge, out cx, out cy, out radius, out t0, out sweep))
            {
                return false;
            }
            center = ToWcs3(cx, cy);
            chordMid = ToWcs3((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            // The arc midpoint sits at half the signed sweep from the start angle. Chord and arc
            // midpoints are both returned, so a caller can compare which side of the chord the arc
            // lies on.
            double midAngle = t0 + sweep / 2.0;
            arcMid = ToWcs3(cx + radius * Math.Cos(midAngle), cy + radius * Math.Sin(midAngle));
            return true;
        }

        public override StrokeContour Flatten(double tolerance, StrokePointBudget budget)
        {
            return Build(tolerance, budget, 0);
        }

        public override List<StrokeXY> SampleTruth(int count)
        {
            // Uses zero tolerance, an unlimited budget and at least two pieces per arc. Straight
            // segments still contribute only their end vertex.
            return Build(0, new StrokePointBudget(int.MaxValue), Math.Max(2, count)).Points;
        }

        /// <summary>
        /// Emits the first vertex, then for each segment either sampled arc points ending on the
        /// next vertex, or just the next vertex. On a closed polyline, the closing segment stops
        /// short of vertex 0 because the contour is already marked closed. A closed square with no
        /// bulges therefore gives four points, and its closing edge adds none.
        /// </summary>
        StrokeContour Build(double tolerance, StrokePointBudget budget, int forcedSegments)
        {
            StrokeContour contour = new StrokeContour { IsClosed = _closed };
            int v = _ocs.Count;
            budget.Take(1);
            contour.Points.Add(ToWcsXY(_ocs[0].X, _ocs[0].Y));
            int segmentCount = _closed ? v : v - 1;
            for (int s = 0; s < segmentCount; s++)
            {
                StrokeXY a = _ocs[s], b = _ocs[(s + 1) % v];
                double bulge = s < _bulges.Count ? _bulges[s] : 0;
                bool lastClosing = _closed && s == v - 1;
                double cx, cy, r, t0, sweep;
                if (TianzhengStrokeGeometry.BulgeArc(a.X, a.Y, b.X, b.Y, bulge, out cx, out cy, out r, out t0, out sweep))
                {
                    // A positive forcedSegments overrides the tolerance-based count; SampleTruth
                    // relies on this.
                    int segs = forcedSegments > 0 ? forcedSegments : TianzhengStrokeGeometry.ParamSegments(r, Math.Abs(sweep), tolerance);
                    int produce = lastClosing ? segs - 1 : segs;
                    budget.Take(produce);
                    for (int k = 1; k <= produce; k++)
                    {
                        // The last sample is the stored vertex itself, not a point computed from
                        // the angle, so adjacent segments meet exactly. On the closing segment
                        // produce is segs - 1, so this branch is never reached there and vertex 0
                        // is not repeated.
                        if (k == segs)
                        {
                            contour.Points.Add(ToWcsXY(b.X, b.Y));
                        }
                        else
                        {
                            double t = t0 + sweep * k / segs;
                            contour.Points.Add(ToWcsXY(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
                        }
                    }
                }
                else if (!lastClosing)
                {
                    budget.Take(1);
                    contour.Points.Add(ToWcsXY(b.X, b.Y));
                }
            }
            // This check after assembly catches non-finite values from the arc math or the frame
            // transform.
            for (int i = 0; i < contour.Points.Count; i++)
            {
                if (!contour.Points[i].IsFinite)
                {
                    throw new StrokeGeometryException("non_finite_geometry");
                }
            }
            return contour;
        }
    }

    /// <summary>
    /// Closable scope for a curve evaluator; evaluation after the scope is closed is rejected.
    /// </summary>
    internal sealed class StrokeEvalScope : IDisposable
    {
        /// <summary>
        /// Dispose only clears IsOpen, and CurveSource checks that flag before every evaluation.
        /// </summary>
        public bool IsOpen { get; private set; }
        public StrokeEvalScope() { IsOpen = true; }
        public void Dispose() { IsOpen = false; }
    }

    /// <summary>
    /// Parametric curve evaluated through a delegate.
    /// Adaptive flatness uses at most seven interior midpoint checks for each existing chord.
    /// </summary>
    internal sealed class CurveSource : StrokeSource
    {
        readonly Func<double, StrokeXY> _eval;
        readonly double _t0, _t1;
        readonly int _initial;
        readonly bool _closed;
        readonly StrokeEvalScope _scope;

        /// <summary>
        /// Without a scope, evaluation is never blocked.
        /// </summary>
        public CurveSource(Func<double, StrokeXY> eval, double t0, double t1, int initialSegments, bool closed)
            : this(eval, t0, t1, initialSegments, closed, null)
        {
        }

        public CurveSource(Func<double, StrokeXY> eval, double t0, double t1, int initialSegments, bool closed, StrokeEvalScope scope)
        {
            _scope = scope;
            // The parameter range must be finite and strictly increasing, and initialSegments is
            // clamped to 1 through 1024.
            if (eval == null || !StrokeXY.IsFiniteNumber(t0) || !StrokeXY.IsFiniteNumber(t1) || !(t1 > t0))
            {
                throw new StrokeGeometryException("invalid_curve_parameters");
            }
            _eval = eval; _t0 = t0; _t1 = t1;
            _initial = Math.Max(1, Math.Min(initialSegments, 1024));
            _closed = closed;
        }

        public override bool IsCurved { get { return true; } }

        /// <summary>
        /// Every evaluation checks that the scope is still open and that the point is finite. An
        /// evaluator that returns NaN for a parameter therefore fails the whole curve.
        /// </summary>
        StrokeXY Eval(double t)
        {
            if (_scope != null && !_scope.IsOpen)
            {
                throw new StrokeGeometryException("evaluator_scope_closed");
            }
            StrokeXY p = _eval(t);
            if (!p.IsFinite)
            {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            return p;
        }

        public override StrokeContour Flatten(double tolerance, StrokePointBudget budget)
        {
            StrokeContour contour = new StrokeContour { IsClosed = _closed };
            int segments = 0;
            StrokeXY pa = Eval(_t0);
            double ta = _t0;
            budget.Take(1);
            contour.Points.Add(pa);
            for (int i = 1; i <= _initial; i++)
            {
                // The final uniform step uses _t1 itself, so rounding in the division cannot leave
                // the end short.
                double tb = i == _initial ? _t1 : _t0 + (_t1 - _t0) * i / _initial;
                StrokeXY pb = Eval(tb);
                Subdivide(ta, pa, tb, pb, tolerance, 0, contour.Points, budget, ref segments);
                pa = pb;
                ta = tb;
            }
            // A closed curve whose last sample exactly equals its first drops the duplicate. The
            // comparison is exact, so a nearly equal end point is kept.
            if (_closed && contour.Points.Count > 2)
            {
                StrokeXY first = contour.Points[0], last = contour.Points[contour.Points.Count - 1];
                if (first.X == last.X && first.Y == last.Y)
                {
                    contour.Points.RemoveAt(contour.Points.Count - 1);
                }
            }
            return contour;
        }

        /// <summary>
        /// A chord is accepted when seven interior samples, at eighths of its parameter span, all
        /// lie within 0.8 × tolerance of it. Otherwise the chord is split at its parameter midpoint
        /// and both halves are refined, left first, so points stay in order. A tolerance of zero or
        /// less accepts every chord and leaves exactly the initial segments.
        /// </summary>
        void Subdivide(double ta, StrokeXY pa, double tb, StrokeXY pb, double tolerance,
            int depth, List<StrokeXY> outPts, StrokePointBudget budget, ref int segments)
        {
            bool flat = true;
            if (tolerance > 0)
            {
                double limit = tolerance * 0.8; // conservative share of the tolerance
                for (int i = 1; i <= 7 && flat; i++)
                {
                    if (TianzhengStrokeGeometry.DistanceToSegment(Eval(ta + (tb - ta) * i / 8.0), pa, pb) > limit)
                    {
                        flat = false;
                    }
                }
            }
            if (flat)
            {
                // segments counts accepted chords over the whole curve, not per branch. More than
                // 1024 chords throws, as does needing a thirteenth level of splitting.
                segments++;
                if (segments > 1024)
                {
                    throw new StrokeGeometryException("curve_segment_limit");
                }
                budget.Take(1);
                outPts.Add(pb);
                return;
            }
            if (depth >= 12)
            {
                throw new StrokeGeometryException("curve_tolerance_unmet");
            }
            double tm = (ta + tb) / 2.0;
            StrokeXY pm = Eval(tm);
            Subdivide(ta, pa, tm, pm, tolerance, depth + 1, outPts, budget, ref segments);
            Subdivide(tm, pm, tb, pb, tolerance, depth + 1, outPts, budget, ref segments);
        }

        public override List<StrokeXY> SampleTruth(int count)
        {
            List<StrokeXY> points = new List<StrokeXY>(count + 1);
            for (int i = 0; i <= count; i++)
            {
                points.Add(Eval(_t0 + (_t1 - _t0) * i / count));
            }
            return points;
        }
    }

    internal static class StrokeSources
    {
        /// <summary>
        /// Z is dropped, and the result is an open two-point chain.
        /// </summary>
        public static StrokeSource Line(StrokeXYZ start, StrokeXYZ end)
        {
            return new StraightSource(new[] { new StrokeXY(start.X, start.Y), new StrokeXY(end.X, end.Y) }, false);
        }

        /// <summary>Closed full circle.</summary>
        public static StrokeSource Circle(StrokeXYZ center, double radius, StrokeXYZ normal)
        {
            // A zero radius is accepted, but a negative or non-finite one is not. The circle is a
            // full turn from parameter 0 in the frame that ArbitraryAxis derives from the normal.
            if (!StrokeXY.IsFiniteNumber(radius) || radius < 0)
            {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            StrokeXYZ major, minor, n;
            TianzhengStrokeGeometry.ArbitraryAxis(normal, out major, out minor, out n);
            return new EllipseSource(center, major.Scale(radius), minor.Scale(radius), 0, 2.0 * Math.PI, true);
        }

        public static StrokeSource Arc(StrokeXYZ center, double radius, StrokeXYZ normal,
            StrokeXYZ startPoint, StrokeXYZ endPoint, double expectedSweep)
        {
            if (!StrokeXY.IsFiniteNumber(radius) || radius < 0 || !center.IsFinite || !startPoint.IsFinite || !endPoint.IsFinite)
            {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            StrokeXYZ major, minor, n;
            TianzhengStrokeGeometry.ArbitraryAxis(normal, out major, out minor, out n);
            double eps = TianzhengStrokeGeometry.CheckEpsilon(radius, center);
            StrokeXYZ vs = new StrokeXYZ(startPoint.X - center.X, startPoint.Y - center.Y, startPoint.Z - center.Z);
            StrokeXYZ ve = new StrokeXYZ(endPoint.X - center.X, endPoint.Y - center.Y, endPoint.Z - center.Z);
            // Both endpoints must lie on the circle and in its plane to within eps. This is
            // measured as the distance from the radius and as the component along the normal.
            if (Math.Abs(vs.Length - radius) > eps || Math.Abs(ve.Length - radius) > eps
                || Math.Abs(vs.Dot(n)) > eps || Math.Abs(ve.Dot(n)) > eps)
            {
                throw new StrokeGeometryException("arc_endpoint_mismatch");
            }
            // Start angle and sweep are measured in the same frame that EllipseSource samples in,
            // so flattening begins at the arc's own start point.
            double t0 = Math.Atan2(vs.Dot(minor), vs.Dot(major));
            double sweep = TianzhengStrokeGeometry.NormalizeSweep(Math.Atan2(ve.Dot(minor), ve.Dot(major)) - t0);
            if (StrokeXY.IsFiniteNumber(expectedSweep))
            {
                double delta = Math.Abs(sweep - expectedSweep);
                // The rebuilt sweep is compared with the entity's TotalAngle modulo a full turn,
                // so a difference near 0 or near 2π passes. The allowance is 1e-6 radians plus eps
                // turned into an angle by dividing by the radius, with the radius floored at
                // 1e-12.
                if (Math.Min(delta, Math.Abs(delta - 2.0 * Math.PI)) > 1e-6 + eps / Math.Max(radius, 1e-12))
                {
                    throw new StrokeGeometryException("arc_sweep_mismatch");
                }
            }
            return new EllipseSource(center, major.Scale(radius), minor.Scale(radius), t0, t0 + sweep, false);
        }

        public static StrokeSource Ellipse(StrokeXYZ center, StrokeXYZ major, StrokeXYZ minor,
            double startParam, double endParam, StrokeXYZ expectedStart, StrokeXYZ expectedEnd)
        {
            if (!StrokeXY.IsFiniteNumber(startParam) || !StrokeXY.IsFiniteNumber(endParam))
            {
                throw new StrokeGeometryException("non_finite_geometry");
            }
            double span = endParam - startParam;
            // A span counts as a full ellipse when it reaches 2π within 1e-9 or normalizes to
            // within 1e-9 of 2π. Full ellipses are closed and sampled over exactly 2π.
            bool full = span >= 2.0 * Math.PI - 1e-9 || Math.Abs(TianzhengStrokeGeometry.NormalizeSweep(span) - 2.0 * Math.PI) < 1e-9;
            EllipseSource source = new EllipseSource(center, major, minor, startParam, endParam, full);
            double eps = TianzhengStrokeGeometry.CheckEpsilon(source.RadiusBound, center);
            // The parameters must reproduce the entity's own start and end points within eps; a
            // non-finite expected point skips its check.
            if (expectedStart.IsFinite && Distance(source.PointAt3d(startParam), expectedStart) > eps)
            {
                throw new StrokeGeometryException("ellipse_param_mismatch");
            }
            if (expectedEnd.IsFinite && Distance(source.PointAt3d(endParam), expectedEnd) > eps)
            {
                throw new StrokeGeometryException("ellipse_param_mismatch");
            }
            return source;
        }

        static double Distance(StrokeXYZ a, StrokeXYZ b)
        {
            StrokeXYZ d = new StrokeXYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
            return d.Length;
        }

        /// <summary>
        /// Clamps twice the control point count to 8–256: 3 control points give 8, 50 give 100 and
        /// 200 give 256.
        /// </summary>
        public static int SplineInitialSegments(int numControlPoints)
        {
            return Math.Max(8, Math.Min(256, 2 * numControlPoints));
        }
    }

    internal sealed class StrokeLayout
    {
        public double Cos, Sin, MinX, MinY, Scale, OffX, OffY;
        public int Width, Height;

        /// <summary>
        /// Rotates by the stored cosine and sine, shifts by the minimum corner, scales and adds the
        /// offset. Y is then flipped against Height because pixel rows grow downward. With Scale 1,
        /// OffY 6 and Height 64, a rotated point at MinY lands at pixel Y 58.
        /// </summary>
        public StrokeXY ToPixel(StrokeXY p)
        {
            double rx = p.X * Cos - p.Y * Sin, ry = p.X * Sin + p.Y * Cos;
            return new StrokeXY((rx - MinX) * Scale + OffX, Height - ((ry - MinY) * Scale + OffY));
        }
    }
}
