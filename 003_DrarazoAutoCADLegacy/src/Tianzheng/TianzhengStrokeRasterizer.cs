/*
 * Turns a candidate's stroke entities into a PNG for recognition, or returns the same flattened
 * geometry as paths or segments. Hex handle strings are resolved inside one read transaction, and
 * each supported curve type becomes an exact stroke source. The sources are flattened by
 * TianzhengStrokeGeometry.FlattenForRender into contours fitted to TargetHeight with Padding, and
 * then rendered with PenWidth. The file-writing routes first call DeleteStale on the output path
 * and stop with "stale_output_locked" if it fails. Failures are reported as short reason codes.
 * The directory overload of RasterizeCandidate returns null on failure, and the other public entry
 * points throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.AutoCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Rasterizes DWG stroke entities into a PNG for recognition.
    /// Returns null on failure.
    ///
    /// Pipeline:
    ///  1. Resolve each stroke handle and turn the entity into an exact stroke source.
    ///  2. Flatten the sources into contours fitted to the target height, with padding.
    ///  3. Render the contours with PenWidth.
    /// </summary>
    public static class TianzhengStrokeRasterizer
    {
        public const int TargetHeight = 64;
        public const int Padding = 6;                 // 6px padding around text
        public const float PenWidth = 1.8f;

        public static string RasterizeCandidate(
            Database db,
            TianzhengWritebackItem item,
            string outputDirectory)
        {
            // These checks are repeated in TryRasterizeCandidate. Doing them here returns null
            // before any directory is created.
            if (db == null || item == null || item.StrokeHandles == null || item.StrokeHandles.Count == 0)
            {
                return null;
            }

            if (string.IsNullOrEmpty(outputDirectory))
            {
                // With no directory given, crops go to a fixed folder under the system temp path.
                outputDirectory = Path.Combine(Path.GetTempPath(), "drarazo_tz_crops");
            }
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // The file is named after CandidateId, so rasterizing the same candidate again targets
            // the same file. A null id gives the name ".png".
            string outputPath = Path.Combine(outputDirectory, string.Format("{0}.png", item.CandidateId));
            string reason;
            // The reason code is dropped, and null is this overload's only failure signal.
            if (!TryRasterizeCandidate(db, item, outputPath, out reason))
            {
                return null;
            }

            return outputPath;
        }

        internal static bool TryRasterizeCandidate(
            Database db,
            TianzhengWritebackItem item,
            string outputPath,
            out string reason)
        {
            // This runs before input validation, so even the "no_strokes" exit has first called
            // DeleteStale on the target path.
            if (!TianzhengStrokeGeometry.DeleteStale(outputPath))
            {
                reason = "stale_output_locked";
                return false;
            }
            if (db == null || item == null || item.StrokeHandles == null || item.StrokeHandles.Count == 0)
            {
                reason = "no_strokes";
                return false;
            }

            List<StrokeContour> contours;
            // The candidate's rotation goes both to extraction and to rendering.
            if (!TryExtractContours(db, item.StrokeHandles, item.RotationRad, out contours, out reason))
                return false;
            return TianzhengStrokeGeometry.Render(
                contours, item.RotationRad, TargetHeight, Padding, PenWidth, outputPath, out reason);
        }

        /// <summary>
        /// Reads back the geometry actually rasterized for a candidate, with no rotation.
        /// Throws when extraction fails.
        /// </summary>
        public static List<StrokePath> ExtractPaths(Database db, IEnumerable<string> handles)
        {
            // Uses zero rotation.
            return ExtractPaths(db, handles, 0.0);
        }

        /// <summary>
        /// Reads the geometry of a candidate's strokes with the same extraction and fitting the
        /// rasterizer uses. <paramref name="rotationRad"/> is the candidate's angle.
        /// Throws when extraction fails.
        /// </summary>
        public static List<StrokePath> ExtractPaths(Database db, IEnumerable<string> handles, double rotationRad)
        {
            List<StrokeContour> contours;
            string reason;
            if (!TryExtractContours(db, handles, rotationRad, out contours, out reason))
            {
                // The exception message carries the reason code, for example "missing_handle:1A3".
                throw new InvalidOperationException("Tianzheng stroke extraction failed: " + reason);
            }

            // Gives one path per contour, in contour order.
            var result = new List<StrokePath>(contours.Count);
            for (int i = 0; i < contours.Count; i++)
            {
                result.Add(ToStrokePath(contours[i]));
            }
            return result;
        }

        private static bool TryExtractContours(
            Database db, IEnumerable<string> handles, double rotationRad,
            out List<StrokeContour> contours, out string reason)
        {
            contours = null;
            reason = null;
            // A null database or handle list fails here. An empty handle list reaches
            // FlattenForRender with no sources.
            if (db == null || handles == null)
            {
                reason = "no_strokes";
                return false;
            }

            try
            {
                // Flattening must happen inside this block. The spline source's delegate reads the
                // spline entity opened by this transaction, and it is evaluated under this
                // StrokeEvalScope.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                using (var scope = new StrokeEvalScope())
                {
                    var sources = new List<StrokeSource>();
                    foreach (string handle in handles)
                    {
                        long value;
                        // Handles are bare hex strings, for example "1A3" parses to 419. A "0x"
                        // prefix or whitespace-only text fails. A single bad handle fails the
                        // whole candidate.
                        if (string.IsNullOrWhiteSpace(handle) ||
                            !long.TryParse(handle, NumberStyles.HexNumber, null, out value))
                        {
                            throw new StrokeGeometryException("invalid_handle:" + handle);
                        }

                        ObjectId id;
                        // Handles that are unknown, null or erased all count as missing.
                        if (!db.TryGetObjectId(new Handle(value), out id) || id.IsNull || id.IsErased)
                        {
                            throw new StrokeGeometryException("missing_handle:" + handle);
                        }

                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) throw new StrokeGeometryException("not_entity:" + handle);
                        sources.Add(BuildSource(tr, ent, scope));
                    }

                    double scale;
                    // 200000 is the same point budget that TryRasterizePaths enforces.
                    if (!TianzhengStrokeGeometry.FlattenForRender(
                            sources, rotationRad, TargetHeight, Padding, 200000, out contours, out scale, out reason))
                    {
                        // On a flattening failure the reason comes from FlattenForRender, and
                        // clearing contours turns the result into false.
                        contours = null;
                    }
                    tr.Commit();
                }
            }
            catch (StrokeGeometryException ex)
            {
                contours = null;
                reason = ex.Message;
            }
            catch (Exception ex)
            {
                contours = null;
                // Any other exception is reduced to its type name, for example
                // "extraction_error:NullReferenceException".
                reason = "extraction_error:" + ex.GetType().Name;
            }
            // Success is defined only by having contours.
            return contours != null;
        }

        /// <summary>
        /// P keeps Z so that OCS-based sources can use it.
        /// </summary>
        private static StrokeXYZ P(Point3d p) { return new StrokeXYZ(p.X, p.Y, p.Z); }
        private static StrokeXYZ V(Vector3d v) { return new StrokeXYZ(v.X, v.Y, v.Z); }

        /// <summary>
        /// True when the normal is non-zero and parallel to the Z axis (either direction).
        /// </summary>
        private static bool IsAxisNormal(Vector3d n)
        {
            double length = n.Length;
            // The test is relative to the vector's length. (0,0,-2) gives |Z|/length = 1 and
            // passes, while (0,0.001,1) fails.
            return length > 0.0 && Math.Abs(Math.Abs(n.Z) / length - 1.0) < 1.0e-12;
        }

        /// <summary>
        /// Turns one stroke entity into an exact source. Any entity class or property that
        /// cannot be represented faithfully throws a StrokeGeometryException — fail closed.
        /// </summary>
        private static StrokeSource BuildSource(Transaction tr, Entity ent, StrokeEvalScope scope)
        {
            // The type tests run in order, and the first match builds the source.
            var line = ent as Line;
            if (line != null)
            {
                return StrokeSources.Line(P(line.StartPoint), P(line.EndPoint));
            }

            var lw = ent as Polyline;
            if (lw != null)
            {
                int n = lw.NumberOfVertices;
                // A polyline with no vertices cannot be drawn, so it fails rather than produce
                // nothing.
                if (n == 0) throw new StrokeGeometryException("empty_entity");
                var points = new List<StrokeXYZ>(n);
                var bulges = new List<double>(n);
                for (int i = 0; i < n; i++)
                {
                    points.Add(P(lw.GetPoint3dAt(i)));
                    bulges.Add(lw.GetBulgeAt(i));
                }
                var source = new OcsBulgePolylineSource(points, bulges, V(lw.Normal), lw.Closed);

                // Every bulged segment must agree with AutoCAD's own arc segment, or we
                // would draw an arc the drawing does not have.
                int count = lw.Closed ? n : n - 1;
                // A closed polyline with n vertices has n segments, the last one wrapping to
                // vertex 0, and an open one has n−1. For example, 4 vertices give 4 or 3 segments.
                for (int i = 0; i < count; i++)
                {
                    StrokeXYZ center, chordMid, arcMid;
                    double radius;
                    // Straight segments have no arc to check and are skipped.
                    if (!source.ArcSegmentWcs(i, out center, out radius, out chordMid, out arcMid)) continue;
                    CircularArc3d arc = lw.GetArcSegmentAt(i);
                    double tolerance = TianzhengStrokeGeometry.CheckEpsilon(radius, center);
                    var range = arc.GetInterval();
                    // AutoCAD's arc midpoint is taken at the middle of its parameter range.
                    StrokeXYZ mid = P(arc.EvaluatePoint((range.LowerBound + range.UpperBound) * 0.5));
                    StrokeXYZ arcCenter = P(arc.Center);
                    var v1 = new StrokeXYZ(arcMid.X - chordMid.X, arcMid.Y - chordMid.Y, arcMid.Z - chordMid.Z);
                    var v2 = new StrokeXYZ(mid.X - chordMid.X, mid.Y - chordMid.Y, mid.Z - chordMid.Z);
                    var centerOffset = new StrokeXYZ(arcCenter.X - center.X, arcCenter.Y - center.Y, arcCenter.Z - center.Z);
                    var midFromCenter = new StrokeXYZ(mid.X - center.X, mid.Y - center.Y, mid.Z - center.Z);
                    // The segment fails if the centers differ, the radii differ, or AutoCAD's
                    // midpoint is off this source's circle. It also fails if the two arc midpoints
                    // lie on opposite sides of the chord (v1·v2 ≤ 0), which catches a mirrored arc
                    // with the same center and radius.
                    if (centerOffset.Length > tolerance ||
                        Math.Abs(arc.Radius - radius) > tolerance ||
                        Math.Abs(midFromCenter.Length - radius) > tolerance ||
                        v1.Dot(v2) <= 0.0)
                    {
                        throw new StrokeGeometryException("ocs_arc_mismatch");
                    }
                }
                return source;
            }

            var plane = ent as Polyline2d;
            if (plane != null)
            {
                // Only a normal along ±Z is accepted here, and no per-segment arc check is made
                // for this type.
                if (!IsAxisNormal(plane.Normal))
                {
                    throw new StrokeGeometryException("tilted_polyline2d_unsupported");
                }
                // Curve-fit and spline-fit polylines are drawn from generated geometry rather than
                // the stored vertices, so only simple polylines and standard vertices are
                // accepted.
                if (plane.PolyType != Poly2dType.SimplePoly)
                {
                    throw new StrokeGeometryException("fit_polyline2d_unsupported:" + plane.PolyType.ToString());
                }
                var points = new List<StrokeXYZ>();
                var bulges = new List<double>();
                foreach (ObjectId id in plane)
                {
                    var v = tr.GetObject(id, OpenMode.ForRead) as Vertex2d;
                    if (v == null) throw new StrokeGeometryException("invalid_vertex");
                    if (v.VertexType != Vertex2dType.StandardVertex)
                    {
                        throw new StrokeGeometryException("fit_polyline2d_unsupported:" + v.VertexType.ToString());
                    }
                    // Takes the point from the polyline's VertexPosition rather than the vertex's
                    // own stored point.
                    points.Add(P(plane.VertexPosition(v)));
                    bulges.Add(v.Bulge);
                }
                return new OcsBulgePolylineSource(points, bulges, V(plane.Normal), plane.Closed);
            }

            var poly3 = ent as Polyline3d;
            if (poly3 != null)
            {
                if (poly3.PolyType != Poly3dType.SimplePoly)
                    throw new StrokeGeometryException("fit_polyline3d_unsupported:" + poly3.PolyType.ToString());
                // Only X and Y are kept, and the segments are straight because 3D polylines have
                // no bulges.
                var points = new List<StrokeXY>();
                foreach (ObjectId id in poly3)
                {
                    var v = tr.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;
                    if (v == null) throw new StrokeGeometryException("invalid_vertex");
                    if (v.VertexType != Vertex3dType.SimpleVertex)
                    {
                        throw new StrokeGeometryException("fit_polyline3d_unsupported:" + v.VertexType.ToString());
                    }
                    points.Add(new StrokeXY(v.Position.X, v.Position.Y));
                }
                return new StraightSource(points, poly3.Closed);
            }

            var arc = ent as Arc;
            if (arc != null)
            {
                // Passes the arc's total angle along with its endpoints, so the source can tell
                // which way the arc runs.
                return StrokeSources.Arc(
                    P(arc.Center), arc.Radius, V(arc.Normal),
                    P(arc.StartPoint), P(arc.EndPoint), arc.TotalAngle);
            }

            var circle = ent as Circle;
            if (circle != null) return StrokeSources.Circle(P(circle.Center), circle.Radius, V(circle.Normal));

            var ell = ent as Ellipse;
            if (ell != null)
            {
                return StrokeSources.Ellipse(P(ell.Center), V(ell.MajorAxis), V(ell.MinorAxis),
                    ell.StartParam, ell.EndParam, P(ell.StartPoint), P(ell.EndPoint));
            }

            var spline = ent as Spline;
            if (spline != null)
            {
                // The spline is sampled by parameter. An evaluation error yields a NaN point
                // instead of an exception, which is left to CurveSource and the scope to deal
                // with. The initial sampling density is derived from the control point count.
                return new CurveSource(
                    t => { try { var p = spline.GetPointAtParameter(t); return new StrokeXY(p.X, p.Y); }
                                   catch { return new StrokeXY(double.NaN, double.NaN); } },
                    spline.StartParam, spline.EndParam,
                    StrokeSources.SplineInitialSegments(spline.NumControlPoints),
                    spline.Closed, scope);
            }

            // Any other entity class fails the extraction rather than draw a lie.
            throw new StrokeGeometryException(
                "unsupported_entity:" + ent.GetRXClass().DxfName);
        }

        /// <summary>
        /// Copies the flattened points into AutoCAD Point2d values and keeps the closed flag.
        /// </summary>
        private static StrokePath ToStrokePath(StrokeContour c)
        {
            var points = new List<Point2d>(c.Points.Count);
            for (int i = 0; i < c.Points.Count; i++) points.Add(new Point2d(c.Points[i].X, c.Points[i].Y));
            return new StrokePath(points, c.IsClosed);
        }

        /// <summary>
        /// Per-segment view: each extracted path is decomposed into its consecutive point
        /// pairs, plus the closing pair for closed paths.
        /// </summary>
        public static List<StrokeLineSegment> ExtractSegments(Database db, IEnumerable<string> handles)
        {
            // Uses the zero-rotation extraction.
            List<StrokePath> paths = ExtractPaths(db, handles);

            var result = new List<StrokeLineSegment>();
            foreach (StrokePath path in paths)
            {
                List<Point2d> points = path.Points;
                // A path with k points gives k−1 pairs. A closed path also gets its closing pair,
                // but only with more than two points, because for two points that pair would
                // repeat the single segment. A closed triangle gives 3 segments.
                for (int i = 0; i < points.Count - 1; i++) result.Add(new StrokeLineSegment(points[i], points[i + 1]));
                if (path.IsClosed && points.Count > 2)
                {
                    result.Add(new StrokeLineSegment(points[points.Count - 1], points[0]));
                }
            }
            return result;
        }

        /// <summary>
        /// Rasterizes a candidate to the given outputPath (rather than a directory).
        /// Throws on failure.
        /// </summary>
        public static void RasterizeCandidate(
            Database db,
            TianzhengWritebackItem item,
            string outputDirectory,
            string outputPath)
        {
            string reason;
            // The file is written to outputPath exactly.
            if (!TryRasterizeCandidate(db, item, outputPath, out reason))
            {
                throw new InvalidOperationException("Tianzheng candidate rasterization failed: " + reason);
            }
        }

        public static void RasterizePathsToFile(IList<StrokePath> paths, double angleRad, string outputPath)
        {
            string reason;
            if (!TryRasterizePaths(paths, angleRad, outputPath, out reason))
            {
                throw new InvalidOperationException("Tianzheng stroke rasterization failed: " + reason);
            }
        }

        /// <summary>
        /// Applies the same stale-file step and point budget as candidate rasterization, but to
        /// geometry the caller supplies.
        /// </summary>
        private static bool TryRasterizePaths(
            IList<StrokePath> paths, double angleRad, string outputPath, out string reason)
        {
            if (!TianzhengStrokeGeometry.DeleteStale(outputPath))
            {
                reason = "stale_output_locked";
                return false;
            }
            if (paths == null || paths.Count == 0)
            {
                reason = "no_strokes";
                return false;
            }

            var contours = new List<StrokeContour>(paths.Count);
            long totalPoints = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                StrokePath path = paths[i];
                // A single empty or null path fails the whole render.
                if (path == null || path.Points == null || path.Points.Count == 0)
                {
                    reason = "empty_path";
                    return false;
                }
                totalPoints += path.Points.Count;
                // The budget is cumulative, so two paths of 150000 points fail at the second one.
                if (totalPoints > 200000)
                {
                    reason = "point_budget_exceeded";
                    return false;
                }
                // Points are copied unchanged into render contours, and Render receives them with
                // the same height, padding and pen settings as candidates.
                var contour = new StrokeContour { IsClosed = path.IsClosed };
                for (int j = 0; j < path.Points.Count; j++)
                    contour.Points.Add(new StrokeXY(path.Points[j].X, path.Points[j].Y));
                contours.Add(contour);
            }

            return TianzhengStrokeGeometry.Render(
                contours, angleRad, TargetHeight, Padding, PenWidth, outputPath, out reason);
        }

        /// <summary>
        /// Segment-to-file path: each segment becomes an open two-point path.
        /// </summary>
        public static void RasterizeSegmentsToFile(IList<StrokeLineSegment> segments, double angleRad, string outputPath)
        {
            // DeleteStale is still called before throwing, so this early exit goes through the
            // same stale-file step as the other routes.
            if (segments == null || segments.Count == 0)
            {
                TianzhengStrokeGeometry.DeleteStale(outputPath);
                throw new InvalidOperationException("Tianzheng stroke rasterization failed: no_strokes");
            }

            var paths = new List<StrokePath>(segments.Count);
            for (int i = 0; i < segments.Count; i++)
            {
                // Segments become separate open paths, and shared endpoints are not joined.
                paths.Add(new StrokePath(new[] { segments[i].Start, segments[i].End }, false));
            }
            RasterizePathsToFile(paths, angleRad, outputPath);
        }
    }
}
