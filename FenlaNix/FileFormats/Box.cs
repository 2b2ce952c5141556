/*
 * Holds a name, a description, a collection of database objects and two 3D points, CntPnt and
 * RangePnt.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FenlaNix
{
    class Box
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DBObjectCollection Objects { get; set; }
        public Point3d CntPnt { get; set; }
        public Point3d RangePnt { get; set; }
    }
}
