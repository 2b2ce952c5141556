/*
 * Geometry helpers for AutoCAD points, segments and extents: proximity tests, polar offsets, a
 * ring of points around a centre for polygon selection, and box measurements. SelectionPoints
 * builds its ring through PolarPoint, and PointOn uses PolarPoint to shorten a segment before
 * testing a point against it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;

namespace SymbolMan
{
    static class Extentions
    {
        /// <summary>
        /// Inclusive 3D distance test: with the default 0.3, points exactly 0.3 apart count as
        /// close.
        /// </summary>
        public static bool IsClose(this Point3d pnt, Point3d point, double tolerance = 0.3)
        {
            double dist = pnt.DistanceTo(point);
            return dist <= tolerance;
        }

        /// <summary>
        /// Places grans points evenly on a circle of the given radius, starting at angle 0; any
        /// count below 5 falls back to 20. With 20, the step is 2π/20, about 0.314 radians (18
        /// degrees), giving points at 0, 18, ..., 342 degrees.
        /// </summary>
        internal static Point3dCollection SelectionPoints(this Point3d point, double radius, int grans = 20)
        {
            if (grans < 5) grans = 20;

            Point3dCollection points = new Point3dCollection();
            points.Add(PolarPoint(point, 0, radius));
            double step = 2 * Math.PI / grans;
            for (int i = 1; i < grans; i++)
            {
                points.Add(PolarPoint(point, step * i, radius));
            }
            return points;
        }

        /// <summary>
        /// checks to verify that the point is ON a line that is shortened by addDist at both ends.
        /// </summary>
        public static bool PointOn(this LineSegment3d segment, Point3d point, double addDist = 12.0, double tolerance = 3.0)
        {
            // Works in the XY plane only: the segment's Z is dropped and the shortened segment
            // lies at Z 0. For a segment from (0,0) to (100,0) with addDist 12, the test segment
            // runs from (12,0) to (88,0), and points within 3 of it count as on.
            Point2d grip1 = new Point2d(segment.StartPoint.X, segment.StartPoint.Y);
            Point2d grip2 = new Point2d(segment.EndPoint.X, segment.EndPoint.Y);
            double angle = grip1.GetVectorTo(grip2).Angle;
            double dist = grip1.GetDistanceTo(grip2);

            Point3d startpoint = PolarPoint(grip1, angle, addDist);
            Point3d endpoint = PolarPoint(grip1, angle, dist - addDist);
            segment = new LineSegment3d(startpoint, endpoint);
            //just take the original point and let autocad
            //do the checking instead of figuring out the whole
            //angle thing.  Saves time.
            return segment.IsOn(point, new Autodesk.AutoCAD.Geometry.Tolerance(tolerance, tolerance));
        }

        public static double Width(this Extents3d ext)
        {
            return Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
        }

        public static double Height(this Extents3d ext)
        {
            return Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
        }

        public static double Distance(this Extents3d ext)
        {
            return Math.Abs(ext.MinPoint.DistanceTo(ext.MaxPoint));
        }

        /// <summary>
        /// Midpoint of the min and max corners, with Z included.
        /// </summary>
        public static Point3d CenterPoint(this Extents3d ext)
        {
            LineSegment3d horzSeg = new LineSegment3d(ext.MinPoint, ext.MaxPoint);
            return horzSeg.MidPoint;
        }

        /// <summary>
        /// Inclusive box test that grows the box by 0.05 on every side and ignores Z; with MinPoint
        /// (0,0) and MaxPoint (10,10), a point at (-0.04,5) still counts as inside.
        /// </summary>
        public static bool PointIn(this Extents3d ext, Point3d point)
        {
            double tolerance = 0.05;
            if (point.X + tolerance < ext.MinPoint.X || point.Y + tolerance < ext.MinPoint.Y)
                return false;
            if (point.X - tolerance > ext.MaxPoint.X || point.Y - tolerance > ext.MaxPoint.Y)
                return false;
            return true;
        }

        /// <summary>
        /// Offsets the base point by distance along an angle given in radians in the XY plane,
        /// keeping the base point's Z.
        /// </summary>
        internal static Point3d PolarPoint(this Point3d basepoint, double angle, double distance)
        {
            return new Point3d(basepoint.X
                + distance * Math.Cos(angle),
                basepoint.Y + distance * Math.Sin(angle),
                basepoint.Z);
        }

        internal static Point3d PolarPoint(this Point2d basepoint, double angle, double distance)
        {
            return new Point3d(basepoint.X
                + distance * Math.Cos(angle),
                basepoint.Y + distance * Math.Sin(angle),
                0);
        }

        public static Point3d To3d(this Point2d point)
        {
            return new Point3d(point.X, point.Y, 0);
        }

    }
}
