// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Geometry), written from the project's callers:
// points, vectors, matrices, planes and the few curves the plug-ins build. Not AutoCAD.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public double EqualPoint { get; }
        public double EqualVector { get; }
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
    }

    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin => new Point2d(0, 0);
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public double GetDistanceTo(Point2d p) => GetVectorTo(p).Length;
        public Point2d RotateBy(double angle, Point2d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), dx = X - center.X, dy = Y - center.Y;
            return new Point2d(center.X + dx * c - dy * s, center.Y + dx * s + dy * c);
        }
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Angle from the X axis, 0 to 2 pi.</summary>
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public double DistanceTo(Point3d p) => GetVectorTo(p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        /// <summary>
        /// IsEqualTo here takes a plain distance, defaulting to 1e-10, and passes when the gap is
        /// at most that distance. AutoCAD's overloads take a Tolerance object instead, so a call
        /// that passes a Tolerance will not match this stub.
        /// </summary>
        public bool IsEqualTo(Point3d p, double tolerance = 1e-10) => DistanceTo(p) <= tolerance;
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);

        /// <summary>Angle of the vector projected on the plane, from the plane's X axis about its normal.</summary>
        public double AngleOnPlane(Plane plane)
        {
            double a = Math.Atan2(DotProduct(plane.YAxis), DotProduct(plane.XAxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }

    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>An affine 4x4 transform, row major.</summary>
    public struct Matrix3d
    {
        private double[] m;
        private double[] M => m ?? (m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int row, int col] => M[row * 4 + col];

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d { m = new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 } };
        public static Matrix3d Scaling(double s, Point3d c) =>
            new Matrix3d { m = new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1 } };
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            var a = axis.GetNormal();
            double cs = Math.Cos(angle), sn = Math.Sin(angle), t = 1 - cs;
            var r = new Matrix3d
            {
                m = new double[] {
                    t * a.X * a.X + cs, t * a.X * a.Y - sn * a.Z, t * a.X * a.Z + sn * a.Y, 0,
                    t * a.X * a.Y + sn * a.Z, t * a.Y * a.Y + cs, t * a.Y * a.Z - sn * a.X, 0,
                    t * a.X * a.Z - sn * a.Y, t * a.Y * a.Z + sn * a.X, t * a.Z * a.Z + cs, 0,
                    0, 0, 0, 1 }
            };
            return Displacement(Point3d.Origin.GetVectorTo(c)) * r * Displacement(c.GetVectorTo(Point3d.Origin));
        }
        internal static Matrix3d Scaling(Scale3d s) =>
            new Matrix3d { m = new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 } };

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
            return new Matrix3d { m = r };
        }

        internal Point3d Apply(Point3d p) => new Point3d(
            M[0] * p.X + M[1] * p.Y + M[2] * p.Z + M[3],
            M[4] * p.X + M[5] * p.Y + M[6] * p.Z + M[7],
            M[8] * p.X + M[9] * p.Y + M[10] * p.Z + M[11]);
        internal Vector3d Apply(Vector3d v) => new Vector3d(
            M[0] * v.X + M[1] * v.Y + M[2] * v.Z,
            M[4] * v.X + M[5] * v.Y + M[6] * v.Z,
            M[8] * v.X + M[9] * v.Y + M[10] * v.Z);
        /// <summary>The uniform scale the transform applies (length of the transformed X axis).</summary>
        internal double ScaleFactor => Apply(Vector3d.XAxis).Length;
    }

    public class Plane
    {
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
            XAxis = ArbitraryXAxis(Normal);
            YAxis = Normal.CrossProduct(XAxis).GetNormal();
        }
        /// <summary>The X axis of the object coordinate system of a normal (the arbitrary axis rule).</summary>
        internal static Vector3d ArbitraryXAxis(Vector3d n)
        {
            var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return x.GetNormal();
        }
        public Point3d EvaluatePoint(Point2d p) => PointOnPlane + XAxis * p.X + YAxis * p.Y;
    }

    public abstract class Curve3d : IDisposable
    {
        public abstract bool IsOn(Point3d point, Tolerance tolerance);
        /// <summary>
        /// Dispose does nothing in this stub, and no curve here holds anything to release. In
        /// AutoCAD, geometry curves wrap native objects that Dispose frees.
        /// </summary>
        public void Dispose() { }
    }

    public class LineSegment3d : Curve3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public Point3d MidPoint => new Point3d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2, (StartPoint.Z + EndPoint.Z) / 2);
        public override bool IsOn(Point3d point, Tolerance tolerance) => ClosestPoint(point).DistanceTo(point) <= tolerance.EqualPoint;
        internal Point3d ClosestPoint(Point3d p)
        {
            var d = StartPoint.GetVectorTo(EndPoint);
            double len2 = d.DotProduct(d);
            if (len2 == 0) return StartPoint;
            double t = Math.Max(0, Math.Min(1, StartPoint.GetVectorTo(p).DotProduct(d) / len2));
            return StartPoint + d * t;
        }
    }

    /// <summary>A circular arc: from the reference vector's direction, counterclockwise about the normal.</summary>
    public class CircularArc3d : Curve3d
    {
        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; }
        public Vector3d ReferenceVector { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }

        /// <summary>The arc from the first point through the second to the third.</summary>
        public CircularArc3d(Point3d p1, Point3d p2, Point3d p3)
        {
            var a = p1.GetVectorTo(p2); var b = p1.GetVectorTo(p3);
            var n = a.CrossProduct(b);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-20) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "points are collinear");
            // circumcentre of the three points
            var c = (b.CrossProduct(n) * a.DotProduct(a) + n.CrossProduct(a) * b.DotProduct(b)) * (1 / (2 * n2));
            Center = p1 + c;
            Normal = n.GetNormal();
            Radius = c.Length;
            ReferenceVector = (-c).GetNormal();
            StartAngle = 0;
            EndAngle = AngleOf(p3);
        }
        internal CircularArc3d(Point3d center, Vector3d normal, Vector3d reference, double radius, double start, double end)
        {
            Center = center; Normal = normal.GetNormal(); ReferenceVector = reference.GetNormal(); Radius = radius; StartAngle = start; EndAngle = end;
        }
        double AngleOf(Point3d p)
        {
            var v = Center.GetVectorTo(p);
            var y = Normal.CrossProduct(ReferenceVector);
            double ang = Math.Atan2(v.DotProduct(y), v.DotProduct(ReferenceVector));
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }
        public override bool IsOn(Point3d point, Tolerance tolerance)
        {
            var v = Center.GetVectorTo(point);
            if (Math.Abs(v.DotProduct(Normal)) > tolerance.EqualPoint) return false;
            if (Math.Abs(v.Length - Radius) > tolerance.EqualPoint) return false;
            double ang = AngleOf(point);
            return ang >= StartAngle - 1e-9 && ang <= EndAngle + 1e-9 || StartAngle < 1e-9 && 2 * Math.PI - ang < 1e-9;
        }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
    }

    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(int capacity) : base(capacity) { }
    }
}
