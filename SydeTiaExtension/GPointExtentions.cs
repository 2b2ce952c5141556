/*
 * Point and angle helpers for AutoCAD Point2d and Point3d values, used by the curve extensions for
 * direction angles and offsets. Most 3D results drop Z to 0, so they work in the XY plane whatever
 * the input elevation. Angles are in radians throughout. Polar offsets use cosine and sine of the
 * angle measured from the X axis.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using FortyNinetyEnum = SydeTiaExtension.Enums.AngleNinety;

namespace SydeTiaExtension
{
    public static class GPointExtentions
    {

        public struct Point
        {
            public double X;
            public double Y;
        }



        /// <summary>
        /// Vector2d.Angle is measured counterclockwise from the X axis, in the range 0 to 2π.
        /// </summary>
        public static double GetRadianAngle(this Point3d point, Point3d nextPoint)
        {
            return point.To2d().GetVectorTo(nextPoint.To2d()).Angle;
        }

        /// <summary>
        /// The check is inclusive, so a distance equal to the tolerance counts as close.
        /// </summary>
        public static bool IsClose(this Point3d pnt, Point3d point,double tolerance = .1875)
        {
            var result = pnt.DistanceTo(point);

            return result <= tolerance;
        }
        public static bool IsClose(this Point2d pnt, Point2d point, double tolerance = .1875)
        {

            var result = pnt.To3d().DistanceTo(point.To3d());

            return result <= tolerance;
        }

        /// <summary>
        /// Both X and Y move by dist, so the point ends up dist·√2 away on a diagonal. For example,
        /// (0,0) with dist 2 and Ninety135 gives (-2,2). Z is set to 0.
        /// </summary>
        public static Point3d FortyNinety(this Point3d pnt, double dist, FortyNinetyEnum direction)
        {
            switch (direction)
            {
                case FortyNinetyEnum.Ninety045:
                    //45
                    return new Point3d(pnt.X + dist, pnt.Y + dist, 0);

                case FortyNinetyEnum.Ninety135:  //135
                    return new Point3d(pnt.X - dist, pnt.Y + dist, 0);
                case FortyNinetyEnum.Ninety225: //225
                    return new Point3d(pnt.X - dist, pnt.Y - dist, 0);
                case FortyNinetyEnum.Ninety315: //315
                    return new Point3d(pnt.X + dist, pnt.Y - dist, 0);
                default:
                    return pnt;
            }
        }
        public static Point3d To3d(this Point2d point)
        {
            return new Point3d(point.X, point.Y, 0);
        }
        public static Point2d To2d(this Point3d point)
        {
            return new Point2d(point.X, point.Y);
        }

        public static Point3d MidPoint(this Point3d one, Point3d nextPoint)
        {
            return new LineSegment3d(one, nextPoint).MidPoint;
        }

        public static Point3d AddToX(this Point3d point, double value)
        {
            return new Point3d(point.X + value, point.Y, 0);
        }

        public static Point3d SubtractFromX(this Point3d point, double value)
        {
            return new Point3d(point.X - value, point.Y, 0);
        }

        public static Point3d SubtractFromY(this Point3d point, double value)
        {
            return new Point3d(point.X, point.Y - value, 0);
        }

        public static Point3d PolarPoint(this Point3d point, double radianAngle, double dist)
        {
            return new Point3d(
                point.X + dist * Math.Cos(radianAngle),
                point.Y + dist * Math.Sin(radianAngle), 0);
        }
        public static Point2d Polar(this Point2d basepoint, double angle, double distance)
        {
            double x = basepoint.X + distance * Math.Cos(angle);
            double y = basepoint.Y + distance * Math.Sin(angle);

            return new Point2d(x, y);
        }
        public static Point3d PolarPoint(this Point2d basepoint, double angle, double distance)
        {
            double x = basepoint.X + distance * Math.Cos(angle);
            double y = basepoint.Y + distance * Math.Sin(angle);

            return new Point3d(x,y,0);
        }

        /// <summary>
        /// Translates point by the vector from pnt1 to pnt2 in XY. For example, point (5,5), pnt1
        /// (0,0), pnt2 (3,4) gives an angle of about 53° and a distance of 5, so the result is
        /// (8,9).
        /// </summary>
        public static Point3d ParallelPoint(this Point3d point, Point3d pnt1, Point3d pnt2)
        {
            return point.PolarPoint(pnt1.To2d().GetVectorTo(pnt2.To2d()).Angle, pnt1.To2d().GetDistanceTo(pnt2.To2d()));
        }

        /// <summary>
        /// Returns the signed turn from vector (x1,y1) to vector (x2,y2), folded into -π to π. For
        /// example, from 170° to -170° the raw difference is -340°, and the loops turn it into
        /// +20°.
        /// </summary>
        public static double Angle2D(double x1, double y1, double x2, double y2)
        {
            // http://stackoverflow.com/questions/21483999/using-atan2-to-find-angle-between-two-vectors

            var angle= 0.0;

            var a1 = Math.Atan2(y1, x1);
            var a2 = Math.Atan2(y2, x2);
            angle = a2 - a1;

            while (angle > Math.PI) angle -= 2 * Math.PI;
            while (angle < -Math.PI) angle += 2 * Math.PI;
            
            return angle;
        }

        /// <summary>
        /// Keeps points in input order, adding each one only if no kept point lies strictly closer
        /// than toleranceDistance, so the result depends on order. With tolerance 1, (0,0),
        /// (0.6,0), (1.2,0) keep (0,0) and (1.2,0). A null list gives a new empty list, and a list
        /// of fewer than two points is returned as the same instance.
        /// </summary>
        public static List<Point3d> Distinct(this List<Point3d> points, double toleranceDistance)
        {
            if (points == null)
            {
                return new List<Point3d>();
            }
            else if (points.Count < 2)
            {
                return points;
            }

            //always add the first point
            var distinct = new List<Point3d>() { points[0] };
            
            // The first point is visited again here but matches its own copy at distance 0, so it
            // is not added twice.
            foreach (var p in points)
            {
                var same = false;

                foreach (var pts in distinct)
                {
                    if (p.DistanceTo(pts) < toleranceDistance)
                    {
                        same = true;
                        break;
                    }
                }

                if (!same)
                {
                    distinct.Add(p);
                }
            }

            return distinct;
        }



    }
}
