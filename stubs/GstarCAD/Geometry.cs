// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.Geometry (points, vectors, extents, arcs).
using System;

namespace Gssoft.Gscad.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Only translations are called, so the matrix keeps its displacement.</summary>
    public struct Matrix3d
    {
        internal Vector3d Move;
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d { Move = v };
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public class Interval
    {
        public Interval(double lower, double upper) { LowerBound = lower; UpperBound = upper; }
        public double LowerBound { get; }
        public double UpperBound { get; }
    }

    /// <summary>A planar arc; its parameter is the angle swept from the start point.</summary>
    public class CircularArc3d
    {
        readonly double _start, _sweep;
        internal CircularArc3d(Point3d center, double radius, double startAngle, double sweep)
        {
            Center = center; Radius = radius; _start = startAngle; _sweep = sweep;
        }
        public Point3d Center { get; }
        public double Radius { get; }
        public Interval GetInterval() => new Interval(0, Math.Abs(_sweep));
        public Point3d EvaluatePoint(double t)
        {
            double a = _start + Math.Sign(_sweep) * t;
            // The arc is always evaluated in a plane parallel to XY at the centre's Z, since this
            // stub stores no normal; the host's CircularArc3d keeps a normal and can lie in any
            // plane.
            return new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        }
    }
}
