/*
 * Describes one port: its name and position, the curve joined to it, two flags, and the symbols to
 * connect there, starting as an empty list.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoConnect
{
    class Port
    {
        public string Name { get; set; }
        public Point3d Position { get; set; }
        public Curve ConnectedCurve { get; set; }
        public bool IsAutoPopulate { get; set; }
        public bool HasConnection { get; set; }
        public List<Symbol> ConnectSymbols { get; set; } = new List<Symbol>();
    }
}
