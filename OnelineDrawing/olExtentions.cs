/*
 * Adds geometry and text extension methods for the one-line code. Two forward to the
 * SydeTiaExtension point helpers, and the rest compute directly on Point2d, Extents2d and string.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SydeTiaExtension;

namespace OnelineDrawing
{
    static class olExtentions
    {
        public static Point2d To2d(this Point3d point)
        {
            return GPointExtentions.To2d(point);
        }

        public static Point3d ParallelPoint(this Point3d point, Point3d pnt1, Point3d pnt2)
        {
            return GPointExtentions.ParallelPoint(point, pnt1, pnt2);
        }

        public static Point2d ParallelPoint(this Point2d point, Point2d pnt1, Point2d pnt2)
        {
            // Moves the point by the same offset as from pnt1 to pnt2. With point (0,0), pnt1
            // (1,1) and pnt2 (4,5), the distance is 5 along the angle of (3,4), giving (3,4).
            return point.Polar(pnt1.GetVectorTo(pnt2).Angle, pnt1.GetDistanceTo(pnt2));
        }

        public static double Width(this Extents2d extents)
        {
            // Abs keeps the width positive even for extents whose corners are reversed.
            return System.Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
        }

        public static Extents2d AddPadding(this Extents2d extents, double padding)
        {
            // Every side moves out by the padding, and a negative padding shrinks the extents.
            return new Extents2d(extents.MinPoint.X - padding, extents.MinPoint.Y - padding, extents.MaxPoint.X + padding, extents.MaxPoint.Y + padding);
        }

        public static Point2d TopLeft(this Extents2d extents)
        {
            return new Point2d(extents.MinPoint.X, extents.MaxPoint.Y);
        }

        public static Point2d BottomRight(this Extents2d extents)
        {
            return new Point2d(extents.MaxPoint.X, extents.MinPoint.Y);
        }

        // 0 when the text is not a number
        public static int ToInt(this string text)
        {
            int value;
            // TryParse leaves 0 on failure, so "12a" and an overflowing "2147483648" both give 0,
            // while " 7 " gives 7.
            int.TryParse(text, out value);
            return value;
        }
    }
}
