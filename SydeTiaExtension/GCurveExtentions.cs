/*
 * Geometric tests and queries on AutoCAD curves, lines, polylines and line segments, built on the
 * point helpers in GPointExtentions such as GetRadianAngle and PolarPoint. Each on-curve test
 * builds a geometry object and calls IsOn with one Tolerance whose point and vector parts are both
 * the caller's tolerance. None of the methods change the entities they read, so they need no open
 * transaction beyond what supplied the entity.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;


namespace SydeTiaExtension
{
    public static class GCurveExtentions
    {


        /// <summary>
        /// Passing false to GetClosestPointTo means the curve is not extended, so the distance is
        /// measured to the curve itself and not to its infinite extension.
        /// </summary>
        public static double DistanceFrom(this Curve c, Point3d pt)
        {

            return pt.DistanceTo(c.GetClosestPointTo(pt, false));
        }


        /// <summary>
        /// The default tolerance of 0.125 is used for both equal-point and equal-vector checks.
        /// </summary>
        public static bool IsPointOn(this Line line, Point3d pt, double tolerance = .125)
        {
            var ls = new LineSegment3d(line.StartPoint, line.EndPoint);

            return ls.IsOn(pt, new Autodesk.AutoCAD.Geometry.Tolerance(tolerance, tolerance));
        }

        /// <summary>
        /// Returns true only when the two lines have lengths within tolerance of each other and
        /// direction angles within tolerance, so lines that point opposite ways or differ in length
        /// give false. The same tolerance value is compared against a length difference and a
        /// radian difference.
        /// </summary>
        public static bool IsParallel(this Line line, Line parallel, double tolerance = .02)
        {
            var ls = new LineSegment3d(line.StartPoint, line.EndPoint);

            var ls2 = new LineSegment3d(parallel.StartPoint, parallel.EndPoint);

            if(Math.Abs(ls.Length - ls2.Length) > tolerance) return false;

            if(Math.Abs(ls.StartPoint.GetRadianAngle(ls.EndPoint) - ls2.StartPoint.GetRadianAngle(ls2.EndPoint)) > tolerance) return false;

            return true;
        }

        /// <summary>
        /// The segment is flattened to XY and lengthened by addDist at both ends before the test.
        /// For example, (0,0)-(10,0) with addDist 1 becomes (-1,0)-(11,0), so the point (10.5,0)
        /// counts as on it. Reassigning the segment parameter does not change the caller's segment.
        /// </summary>
        public static bool PointOn(this LineSegment3d segment, Point3d point, double addDist, double tolerance)
        {
            
            var start = new Point2d(segment.StartPoint.X, segment.StartPoint.Y);
            var end = new Point2d(segment.EndPoint.X, segment.EndPoint.Y);

            var angle = start.GetVectorTo(end).Angle;

            // Adding π to the direction angle steps backwards from the start point.
            var start2 = start.PolarPoint(angle + Math.PI, addDist);
            var end2 = end.PolarPoint(angle, addDist);

            segment = new LineSegment3d(start2, end2);

            return segment.IsOn(point, new Autodesk.AutoCAD.Geometry.Tolerance(tolerance, tolerance));

        }

        /// <summary>
        /// Only arc and line segments are tested; other segment types leave segment null and are
        /// skipped. The loop stops at the first segment that contains the point, and a null
        /// polyline gives false.
        /// </summary>
        public static bool IsPointOn(this Polyline pl, Point3d pt, double tolerance = .125)
        {
            if (pl == null) return false;

            var result = false;
            for (var i = 0; i < pl.NumberOfVertices; i++)
            {
                Curve3d segment = null;

                var type = pl.GetSegmentType(i);

                if (type == SegmentType.Arc)
                    segment = pl.GetArcSegmentAt(i);
                else if (type == SegmentType.Line)
                    segment = pl.GetLineSegmentAt(i);

                if (segment != null)
                {
                    result = segment.IsOn(pt, new Autodesk.AutoCAD.Geometry.Tolerance(tolerance, tolerance));
                    if (result)
                    {
                        break;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns vertex positions in order; bulges are not represented, so arc segments appear
        /// only as their end points.
        /// </summary>
        public static List<Point3d> Vertices(this Polyline pline)
        {
            var res = new List<Point3d>();

            for(var i = 0; i < pline.NumberOfVertices; i++)
            {
                res.Add(pline.GetPoint3dAt(i));
            }


            return res;
        }

        
    }



}
