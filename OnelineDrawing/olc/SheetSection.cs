/*
 * Describes one numbered sheet section as a rectangle reaching down and right from its top-left
 * point; e.g. point (2,10), width 4, height 3 give extents (2,7)-(6,10).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    class SheetSection
    {
        public Extents3d Extents { get; set; }

        public int Number { get; set; }

        public SheetSection(Autodesk.AutoCAD.Geometry.Point3d tlPnt, double width, double height, int number)
        {
            Point3d ptMin = new Point3d(tlPnt.X, tlPnt.Y - height, 0);
            Point3d ptMax = new Point3d(tlPnt.X + width, tlPnt.Y, 0);
            this.Extents = new Extents3d(ptMin, ptMax);
            this.Number = number;
        }

    }
}
