/*
 * Converts the CAD entities behind a candidate's stroke handles into 2D contours and renders them
 * to a PNG. Handles are parsed as hexadecimal and opened read-only inside one transaction. Each
 * entity is converted to a stroke source: lines, arcs, circles, ellipses, splines and three
 * polyline kinds are accepted, and anything else, or any geometry that fails its checks, fails the
 * whole extraction. Only after every handle converts are the sources flattened into contours,
 * which are then rendered with the fixed layout values below. Try-style methods report a short
 * reason code, while the public void and list-returning helpers throw InvalidOperationException
 * carrying that code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;
using Drarazo.Core.Models.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng;

/// <summary>
/// Rasterizes Tianzheng mtext stroke entities directly into PNG images.
/// </summary>
public static class TianzhengStrokeRasterizer
{
    /// <summary>
    /// These are the layout values passed to every Render call here; TargetHeight and Padding also
    /// go to FlattenForRender.
    /// </summary>
    public const int TargetHeight = 64;
    public const int Padding = 6;
    public const float PenWidth = 1.8f;

    /// <summary>
    /// Rasterize a candidate's stroke entities to a PNG file.
    /// </summary>
    public static string? RasterizeCandidate(
        Database db,
        TianzhengWritebackItem item,
        string outputDirectory)
    {
        // Returns null rather than throwing when there is nothing to draw or any step fails. The
        // file is named after CandidateId inside outputDirectory, which is created if missing, and
        // a fixed temp subfolder is used when no directory is given.
        if (db is null || item is null || item.StrokeHandles is null || item.StrokeHandles.Count == 0)
        {
            return null;
        }

        if (string.IsNullOrEmpty(outputDirectory))
        {
            outputDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drarazo_tz_crops");
        }
        if (!System.IO.Directory.Exists(outputDirectory))
        {
            System.IO.Directory.CreateDirectory(outputDirectory);
        }

        string outputPath = System.IO.Path.Combine(outputDirectory, string.Format("{0}.png", item.CandidateId));
        if (TryRasterizeCandidate(db, item, outputPath, out string? reason))
        {
            return outputPath;
        }

        return null;
    }

    /// <summary>
    /// Rasterizes a candidate and reports the specific failure reason on failure.
    /// </summary>
    internal static bool TryRasterizeCandidate(
        Database db,
        TianzhengWritebackItem item,
        string outputPath,
        out string? reason)
    {
        // The old output is removed first, so a failed attempt never leaves an earlier image at
        // outputPath. If it cannot be removed, the candidate fails with stale_output_locked.
        if (!TianzhengStrokeGeometry.DeleteStale(outputPath))
        {
            reason = "stale_output_locked";
            return false;
        }

        if (db is null || item is null || item.StrokeHandles is null || item.StrokeHandles.Count == 0)
        {
            reason = "no_strokes";
            return false;
        }

        if (!TryExtractContours(db, item.StrokeHandles, item.RotationRad, out var contours, out reason))
        {
            return false;
        }

        return TianzhengStrokeGeometry.Render(
            contours!, item.RotationRad, TargetHeight, Padding, PenWidth, outputPath, out reason);
    }

    /// <summary>
    /// Public helper to extract polylines/lines from handles as a list of StrokePath.
    /// Does not rasterize to PNG.
    /// </summary>
    public static List<StrokePath> ExtractPaths(Database db, IEnumerable<string> handles)
    {
        return ExtractPaths(db, handles, 0d);
    }

    /// <summary>
    /// Unlike the Try methods, a failure here throws with the reason code. Each contour becomes a
    /// StrokePath of 2D points that keeps its closed flag.
    /// </summary>
    public static List<StrokePath> ExtractPaths(
        Database db,
        IEnumerable<string> handles,
        double rotationRad)
    {
        if (!TryExtractContours(db, handles, rotationRad, out var contours, out var reason))
        {
            throw new InvalidOperationException(
                "Tianzheng stroke extraction failed: " + reason);
        }

        var paths = new List<StrokePath>(contours!.Count);
        for (int i = 0; i < contours.Count; i++)
        {
            paths.Add(ToStrokePath(contours[i]));
        }
        return paths;
    }

    /// <summary>
    /// Returns true only when contours were produced. reason then holds either the
    /// StrokeGeometryException message, a reason set by FlattenForRender, or extraction_error with
    /// the exception type name for any other failure.
    /// </summary>
    private static bool TryExtractContours(
        Database db,
        IEnumerable<string>? handles,
        double rotationRad,
        out List<StrokeContour>? contours,
        out string? reason)
    {
        contours = null;
        reason = null;
        if (db is null || handles is null)
        {
            reason = "no_strokes";
            return false;
        }

        try
        {
            // The scope is declared after the transaction, so it is disposed first. Spline sources
            // evaluate entities opened in this transaction, and once the scope is closed any later
            // evaluation throws instead.
            using var tr = db.TransactionManager.StartTransaction();
            using var scope = new StrokeEvalScope();
            var sources = new List<StrokeSource>();
            foreach (var h in handles)
            {
                // A blank, unparsable, unknown, erased or non-entity handle throws at once with
                // the handle in the reason, so one bad handle fails the whole candidate.
                if (string.IsNullOrWhiteSpace(h)
                    || !long.TryParse(h, NumberStyles.HexNumber, null, out long hv))
                {
                    throw new StrokeGeometryException("invalid_handle:" + h);
                }

                if (!db.TryGetObjectId(new Handle(hv), out ObjectId oid)
                    || oid.IsNull
                    || oid.IsErased)
                {
                    throw new StrokeGeometryException("missing_handle:" + h);
                }

                if (!(tr.GetObject(oid, OpenMode.ForRead) is Entity ent))
                {
                    throw new StrokeGeometryException("not_entity:" + h);
                }

                sources.Add(BuildSource(tr, ent, scope));
            }

            // Interval sampling deliberately occurs only after every handle has
            // passed entity, shape and normal validation.
            if (!TianzhengStrokeGeometry.FlattenForRender(
                    sources, rotationRad, TargetHeight, Padding, 200000,
                    out contours, out _, out reason))
            {
                // A failed flatten discards any partial contours, so the method reports failure.
                // The transaction is still committed, since objects were only opened for read. The
                // 200000 passed above equals the cumulative point cap in TryRasterizePaths.
                contours = null;
            }
            tr.Commit();
        }
        catch (StrokeGeometryException ex)
        {
            contours = null;
            reason = ex.Message;
        }
        catch (Exception ex)
        {
            contours = null;
            reason = "extraction_error:" + ex.GetType().Name;
        }

        return contours is not null;
    }

    private static StrokeXYZ P(Point3d p) => new(p.X, p.Y, p.Z);
    private static StrokeXYZ V(Vector3d v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// True when the normal is parallel to the Z axis in either direction, to within 1e-12
    /// relative. (0, 0, -2) gives 2/2 = 1 and passes; (0, 1, 1) gives about 0.707 and fails. A zero
    /// vector fails.
    /// </summary>
    private static bool IsAxisNormal(Vector3d n)
    {
        double length = n.Length;
        return length > 0d && Math.Abs(Math.Abs(n.Z) / length - 1d) < 1e-12;
    }

    /// <summary>
    /// Converts one opened entity into a stroke source and checks its geometry along the way. Each
    /// rejected case throws StrokeGeometryException, whose message becomes the candidate's reason
    /// code.
    /// </summary>
    private static StrokeSource BuildSource(Transaction tr, Entity ent, StrokeEvalScope scope)
    {
        if (ent is Line l)
        {
            return StrokeSources.Line(P(l.StartPoint), P(l.EndPoint));
        }

        if (ent is Polyline pl)
        {
            int n = pl.NumberOfVertices;
            if (n == 0)
            {
                throw new StrokeGeometryException("empty_entity");
            }

            var points = new List<StrokeXYZ>(n);
            var bulges = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                points.Add(P(pl.GetPoint3dAt(i)));
                bulges.Add(pl.GetBulgeAt(i));
            }

            // Vertex positions are read in WCS together with the polyline's normal, and the source
            // projects them back into the polyline's own plane.
            var source = new OcsBulgePolylineSource(
                points, bulges, V(pl.Normal), pl.Closed);

            // Bulge is native OCS data. Verify the actual runtime WCS
            // segment before sampling it and never fall back to chords.
            int segments = pl.Closed ? n : n - 1;
            // A closed polyline has n segments, the last joining vertex n-1 back to vertex 0; an
            // open one has n-1. Segments for which ArcSegmentWcs reports no arc are skipped, so
            // straight segments are not compared.
            for (int i = 0; i < segments; i++)
            {
                if (!source.ArcSegmentWcs(i, out StrokeXYZ expectedCenter,
                        out double expectedRadius, out StrokeXYZ expectedChordMid,
                        out StrokeXYZ expectedArcMid))
                {
                    continue;
                }

                // The tolerance comes from CheckEpsilon for this arc's expected radius and center.
                // The runtime midpoint is evaluated at the middle of the runtime curve's own
                // parameter interval.
                CircularArc3d geometry = pl.GetArcSegmentAt(i);
                double epsilon = TianzhengStrokeGeometry.CheckEpsilon(expectedRadius, expectedCenter);
                Interval interval = geometry.GetInterval();
                Point3d middle = geometry.EvaluatePoint(
                    (interval.LowerBound + interval.UpperBound) / 2.0);
                StrokeXYZ geometricCenter = P(geometry.Center);
                StrokeXYZ expectedBulge = new StrokeXYZ(
                    expectedArcMid.X - expectedChordMid.X,
                    expectedArcMid.Y - expectedChordMid.Y,
                    expectedArcMid.Z - expectedChordMid.Z);
                StrokeXYZ geometricBulge = new StrokeXYZ(
                    middle.X - expectedChordMid.X,
                    middle.Y - expectedChordMid.Y,
                    middle.Z - expectedChordMid.Z);
                StrokeXYZ geometricOffset = new StrokeXYZ(
                    geometricCenter.X - expectedCenter.X,
                    geometricCenter.Y - expectedCenter.Y,
                    geometricCenter.Z - expectedCenter.Z);
                StrokeXYZ middleFromCenter = new StrokeXYZ(
                    middle.X - expectedCenter.X,
                    middle.Y - expectedCenter.Y,
                    middle.Z - expectedCenter.Z);
                // Any one of these four checks beyond epsilon rejects the whole polyline. A
                // non-positive dot product means the runtime midpoint and the expected arc midpoint
                // lie in opposite or perpendicular directions from the chord's midpoint.
                if (geometricOffset.Length > epsilon
                    || Math.Abs(geometry.Radius - expectedRadius) > epsilon
                    || Math.Abs(middleFromCenter.Length - expectedRadius) > epsilon
                    || expectedBulge.Dot(geometricBulge) <= 0.0)
                {
                    // A Polyline stores its arcs in its native OCS plane.
                    // Any mismatch means the entity cannot be accepted as a
                    // supported planar entity, not that it should be flattened
                    // differently.
                    throw new StrokeGeometryException("ocs_arc_mismatch");
                }
            }

            return source;
        }

        if (ent is Polyline2d p2)
        {
            // Any Polyline2d whose normal is not along the Z axis is rejected before its vertices
            // are read.
            if (!IsAxisNormal(p2.Normal))
            {
                throw new StrokeGeometryException("tilted_polyline2d_unsupported");
            }
            // Only the fixed OCS polyline plane the renderer implements is
            // accepted. Fit/spline Polyline2d is a different entity and must
            // not be reconstructed from its control points.
            if (p2.PolyType != Poly2dType.SimplePoly)
            {
                throw new StrokeGeometryException("fit_polyline2d_unsupported:" + p2.PolyType);
            }

            var points = new List<StrokeXYZ>();
            var bulges = new List<double>();
            // Each vertex must open as a standard Vertex2d. Its position comes from VertexPosition
            // and its bulge is appended in the same order, so vertices and bulges stay
            // index-aligned.
            foreach (ObjectId vid in p2)
            {
                if (!(tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v))
                {
                    throw new StrokeGeometryException("invalid_vertex");
                }

                if (v.VertexType != Vertex2dType.StandardVertex)
                {
                    throw new StrokeGeometryException("fit_polyline2d_unsupported:" + v.VertexType);
                }

                points.Add(P(p2.VertexPosition(v)));
                bulges.Add(v.Bulge);
            }

            return new OcsBulgePolylineSource(points, bulges, V(p2.Normal), p2.Closed);
        }

        if (ent is Polyline3d p3)
        {
            // A legacy 3D polyline is an inclusive vertex chain. Its vertices
            // must not be read as same-index start/end pairs.
            if (p3.PolyType != Poly3dType.SimplePoly)
            {
                throw new StrokeGeometryException("fit_polyline3d_unsupported:" + p3.PolyType);
            }

            // Positions keep only X and Y, dropping Z, and the chain becomes a StraightSource with
            // no arc handling.
            var points = new List<StrokeXY>();
            foreach (ObjectId vid in p3)
            {
                if (!(tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v))
                {
                    throw new StrokeGeometryException("invalid_vertex");
                }

                if (v.VertexType != Vertex3dType.SimpleVertex)
                {
                    throw new StrokeGeometryException("fit_polyline3d_unsupported:" + v.VertexType);
                }

                points.Add(new StrokeXY(v.Position.X, v.Position.Y));
            }

            return new StraightSource(points, p3.Closed);
        }

        if (ent is Arc arc)
        {
            // The arc's own start point, end point and TotalAngle are passed so that
            // StrokeSources.Arc can check its reconstructed sweep against them.
            return StrokeSources.Arc(
                P(arc.Center), arc.Radius, V(arc.Normal),
                P(arc.StartPoint), P(arc.EndPoint), arc.TotalAngle);
        }

        if (ent is Circle c)
        {
            return StrokeSources.Circle(P(c.Center), c.Radius, V(c.Normal));
        }

        if (ent is Ellipse ell)
        {
            // The entity's start and end points go along with its parameters so that
            // StrokeSources.Ellipse can verify that the parameters reproduce them.
            return StrokeSources.Ellipse(
                P(ell.Center), V(ell.MajorAxis), V(ell.MinorAxis),
                ell.StartParam, ell.EndParam,
                P(ell.StartPoint), P(ell.EndPoint));
        }

        if (ent is Spline s)
        {
            // Use GstarCAD's NURBS evaluator through the shared parameter
            // policy. Do not reinterpret control points as segment
            // endpoints; a parameter the evaluator cannot resolve yields NaN.
            Func<double, StrokeXY> evaluateSpline = t =>
            {
                try
                {
                    Point3d p = s.GetPointAtParameter(t);
                    return new StrokeXY(p.X, p.Y);
                }
                catch
                {
                    return new StrokeXY(double.NaN, double.NaN);
                }
            };

            // Flattening starts from a number of uniform parameter pieces derived from the control
            // point count. Passing the scope ties every evaluation to the open transaction.
            return new CurveSource(
                evaluateSpline,
                s.StartParam,
                s.EndParam,
                StrokeSources.SplineInitialSegments(s.NumControlPoints),
                s.Closed,
                scope);
        }

        // The reason includes the entity's DXF class name.
        throw new StrokeGeometryException("unsupported_entity:" + ent.GetRXClass().DxfName);
    }

    private static StrokePath ToStrokePath(StrokeContour contour)
    {
        var points = new List<Point2d>(contour.Points.Count);
        for (int i = 0; i < contour.Points.Count; i++)
        {
            points.Add(new Point2d(contour.Points[i].X, contour.Points[i].Y));
        }
        return new StrokePath(points, contour.IsClosed);
    }

    /// <summary>
    /// Public helper to extract line segments from an enumeration of handles.
    /// Does not rasterize to PNG.
    /// </summary>
    public static List<StrokeLineSegment> ExtractSegments(Database db, IEnumerable<string> handles)
    {
        // Each path becomes consecutive point pairs, and a closed path with more than two points
        // also gets a segment from its last point back to its first. A closed three-point path
        // yields three segments, an open one two.
        var paths = ExtractPaths(db, handles);
        var result = new List<StrokeLineSegment>();
        foreach (var path in paths)
        {
            var pts = path.Points;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                result.Add(new StrokeLineSegment(pts[i], pts[i + 1]));
            }
            if (path.IsClosed && pts.Count > 2)
            {
                result.Add(new StrokeLineSegment(pts[pts.Count - 1], pts[0]));
            }
        }
        return result;
    }

    /// <summary>
    /// Writes to outputPath and throws InvalidOperationException carrying the reason code on
    /// failure.
    /// </summary>
    public static void RasterizeCandidate(Database db, TianzhengWritebackItem item, string outputDirectory, string outputPath)
    {
        if (!TryRasterizeCandidate(db, item, outputPath, out string? reason))
        {
            throw new InvalidOperationException(
                "Tianzheng candidate rasterization failed: " + reason);
        }
    }

    /// <summary>
    /// Rasterize prepared paths directly to an output PNG file.
    /// </summary>
    public static void RasterizePathsToFile(IList<StrokePath> paths, double angleRad, string outputPath)
    {
        if (!TryRasterizePaths(paths, angleRad, outputPath, out string? reason))
        {
            throw new InvalidOperationException(
                "Tianzheng stroke rasterization failed: " + reason);
        }
    }

    /// <summary>
    /// Renders prepared paths to a PNG file, reporting the failure reason on failure.
    /// </summary>
    private static bool TryRasterizePaths(
        IList<StrokePath>? paths,
        double angleRad,
        string outputPath,
        out string? reason)
    {
        if (!TianzhengStrokeGeometry.DeleteStale(outputPath))
        {
            reason = "stale_output_locked";
            return false;
        }

        if (paths is null || paths.Count == 0)
        {
            reason = "no_strokes";
            return false;
        }

        var contours = new List<StrokeContour>(paths.Count);
        long points = 0;
        for (int i = 0; i < paths.Count; i++)
        {
            var source = paths[i];
            if (source is null || source.Points is null || source.Points.Count == 0)
            {
                reason = "empty_path";
                return false;
            }

            // The point count is cumulative over all paths: paths of 150000 and 60000 points reach
            // 210000 on the second path and fail with point_budget_exceeded. A null or empty path
            // fails the whole call.
            points += source.Points.Count;
            if (points > 200000L)
            {
                reason = "point_budget_exceeded";
                return false;
            }

            var contour = new StrokeContour { IsClosed = source.IsClosed };
            for (int j = 0; j < source.Points.Count; j++)
            {
                contour.Points.Add(
                    new StrokeXY(source.Points[j].X, source.Points[j].Y));
            }

            contours.Add(contour);
        }

        return TianzhengStrokeGeometry.Render(
            contours, angleRad, TargetHeight, Padding, PenWidth, outputPath, out reason);
    }

    /// <summary>
    /// Rasterize line segments directly to an output PNG file.
    /// Line-only path; it delegates to the shared path renderer.
    /// </summary>
    public static void RasterizeSegmentsToFile(IList<StrokeLineSegment> segments, double angleRad, string outputPath)
    {
        // Empty input still clears any old image at outputPath before throwing, matching the
        // stale-output rule of the other entry points.
        if (segments is null || segments.Count == 0)
        {
            TianzhengStrokeGeometry.DeleteStale(outputPath);
            throw new InvalidOperationException(
                "Tianzheng stroke rasterization failed: no_strokes");
        }

        var paths = new List<StrokePath>(segments.Count);
        for (int i = 0; i < segments.Count; i++)
        {
            // Each segment becomes its own open two-point path, so shared endpoints are not joined
            // into longer chains.
            paths.Add(new StrokePath(new[] { segments[i].Start, segments[i].End }, false));
        }

        RasterizePathsToFile(paths, angleRad, outputPath);
    }
}
